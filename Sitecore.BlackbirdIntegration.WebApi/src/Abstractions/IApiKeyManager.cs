/*
 * Contract for checking whether an API key may call a named controller.
 */
namespace Sitecore.BlackbirdIntegration.WebApi.Abstractions
{
    public interface IApiKeyManager
    {
        bool ValidateApiKey(string key, string controllerName);
    }
}
