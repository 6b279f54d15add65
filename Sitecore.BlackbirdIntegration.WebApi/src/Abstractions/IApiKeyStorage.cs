/*
 * Contract for looking up API key models and clearing cached keys.
 */
using Sitecore.BlackbirdIntegration.WebApi.Models;

namespace Sitecore.BlackbirdIntegration.WebApi.Abstractions
{
    public interface IApiKeyStorage
    {
        ApiKeyModel GetApiKey(string key);

        void Reset();
    }
}
