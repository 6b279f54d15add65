/*
 * Registers key storage and key manager as singletons. All controllers then share one storage
 * instance and its cached key list, which the item event handler can reset.
 */
using Microsoft.Extensions.DependencyInjection;
using Sitecore.BlackbirdIntegration.WebApi.Abstractions;
using Sitecore.DependencyInjection;
using Sitecore.Diagnostics;

namespace Sitecore.BlackbirdIntegration.WebApi.DependencyInjection
{
    public class ServicesConfigurator : IServicesConfigurator
    {
        public void Configure(IServiceCollection serviceCollection)
        {
            Assert.ArgumentNotNull(serviceCollection, "serviceCollection");

            serviceCollection.AddSingleton<IApiKeyStorage, ApiKeyStorage>();
            serviceCollection.AddSingleton<IApiKeyManager, ApiKeyManager>();
        }
    }
}
