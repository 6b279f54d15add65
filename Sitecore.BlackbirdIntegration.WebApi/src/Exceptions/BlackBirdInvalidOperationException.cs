/*
 * Marks request errors that BaseController.OnException turns into HTTP 400 responses.
 */
using System;

namespace Sitecore.BlackbirdIntegration.WebApi.Exceptions
{
    public class BlackBirdInvalidOperationException : InvalidOperationException
    {
        public BlackBirdInvalidOperationException(string message) : base(message)
        {
        }
    }
}
