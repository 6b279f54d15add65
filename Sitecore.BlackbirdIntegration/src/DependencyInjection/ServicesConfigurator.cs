/*
 * Registers the controller and the three provider implementations with the dependency injection
 * container, so the controller can be built with its providers. Every registration is transient:
 * each resolution gets a new instance, and no provider state is shared between resolutions.
 */
using Microsoft.Extensions.DependencyInjection;
using Sitecore.BlackbirdIntegration.Abstractions;
using Sitecore.BlackbirdIntegration.Controllers;
using Sitecore.DependencyInjection;
using Sitecore.Diagnostics;

namespace Sitecore.BlackbirdIntegration.DependencyInjection
{
  public class ServicesConfigurator : IServicesConfigurator
  {
    public void Configure(IServiceCollection serviceCollection)
    {
      Assert.ArgumentNotNull(serviceCollection, nameof(serviceCollection));

      serviceCollection.AddTransient<BlackbirdIntegrationController>();
      serviceCollection.AddTransient<IContentItemsSearchProvider, ContentItemsSearchProvider>();
      serviceCollection.AddTransient<IContentItemsProvider, ContentItemsProvider>();
      serviceCollection.AddTransient<ILocalizationProvider, LocalizationProvider>();
    }
  }
}
