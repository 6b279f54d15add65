/*
 * Clears the cached API key list when a changed item uses the API key template. The next lookup
 * then reloads the keys.
 */
using Microsoft.Extensions.DependencyInjection;
using Sitecore.BlackbirdIntegration.WebApi.Abstractions;
using Sitecore.DependencyInjection;
using System;

namespace Sitecore.BlackbirdIntegration.WebApi.Events
{
    public class ApiKeyItemEventHandler
    {
        public void OnItemChanged(object sender, EventArgs args)
        {
            if (args == null)
            {
                return;
            }

            // The first event parameter must be an Item; any other value is ignored.
            var item = Sitecore.Events.Event.ExtractParameter(args, 0) as Data.Items.Item;
            if (item == null)
            {
                return;
            }

            if (item.TemplateID != Constants.ApiKeyTemplateId)
            {
                return;
            }

            // Fetches the same singleton storage that the controllers use.
            var storage = ServiceLocator.ServiceProvider.GetService<IApiKeyStorage>();
            storage?.Reset();
        }
    }
}
