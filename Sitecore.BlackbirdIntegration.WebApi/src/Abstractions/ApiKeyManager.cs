/*
 * Decides whether an API key may reach a controller. It looks the key up in the injected storage,
 * and an unknown key is refused.
 */
using Sitecore.Diagnostics;
using Sitecore.BlackbirdIntegration.WebApi.Models;
using System.Linq;

namespace Sitecore.BlackbirdIntegration.WebApi.Abstractions
{
    public class ApiKeyManager : IApiKeyManager
    {
        private readonly IApiKeyStorage _apiKeyStorage;

        public ApiKeyManager(IApiKeyStorage apiKeyStorage)
        {
            Assert.ArgumentNotNull(apiKeyStorage, "apiKeyStorage");

            _apiKeyStorage = apiKeyStorage;
        }

        public bool ValidateApiKey(string key, string controllerName)
        {
            ApiKeyModel apiKey = _apiKeyStorage.GetApiKey(key);
            if (apiKey == null)
            {
                return false;
            }

            // Entries are trimmed, so " * " still matches. A "*" entry admits every controller.
            // Other entries must equal the full type name exactly, with case counted.
            return apiKey.AllowedControllers.Any(item => item.Trim() == "*" || item.Trim() == controllerName);
        }
    }
}
