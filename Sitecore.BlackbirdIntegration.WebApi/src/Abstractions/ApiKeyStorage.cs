/*
 * Turns API key items under a fixed root in the configuration database into ApiKeyModel objects.
 * The models are cached in memory. The first read of ApiKeys loads every child of the API key
 * template, with security disabled. Later string lookups scan that cached list until Reset clears
 * it. When the root item cannot be found, a warning is logged and an empty list is returned but
 * not cached, so the next lookup tries again.
 */
using Sitecore.Abstractions;
using Sitecore.Collections;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.BlackbirdIntegration.WebApi.Models;
using Sitecore.SecurityModel;
using Sitecore.Services.Core.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sitecore.BlackbirdIntegration.WebApi.Abstractions
{
    public class ApiKeyStorage : IApiKeyStorage
    {
        /// <summary>
        /// Cached key list; null means not loaded yet or cleared by Reset.
        /// </summary>
        private IEnumerable<ApiKeyModel> _apiKeys;
        private readonly ConfigurationDatabaseResolver _configurationDatabaseResolver;
        private readonly BaseLog _baseLog;
        /// <summary>
        /// Resolved on every access rather than stored, so the resolver decides the database each
        /// time.
        /// </summary>
        private Database ConfigurationDatabase
        {
            get { return _configurationDatabaseResolver.ResolveConfigurationDatabase(); }
        }

        public ApiKeyStorage(ConfigurationDatabaseResolver configurationDatabaseResolver, BaseLog baseLog)
        {
            Assert.ArgumentNotNull(baseLog, "baseLog");
            Assert.ArgumentNotNull(configurationDatabaseResolver, "configurationDatabaseResolver");

            _baseLog = baseLog;
            _configurationDatabaseResolver = configurationDatabaseResolver;
        }

        /// <summary>
        /// Keys that are empty or not a GUID give null. A parsed GUID is turned into Sitecore's ID
        /// string form, so a key with or without braces, in any letter case, matches an item ID.
        /// </summary>
        public virtual ApiKeyModel GetApiKey(string key)
        {
            if (string.IsNullOrEmpty(key) || !Guid.TryParse(key, out var guid))
            {
                return null;
            }

            var itemId = new ID(guid).ToString();
            return ApiKeys.FirstOrDefault(apiKeyModel => apiKeyModel.Key == itemId);
        }

        /// <summary>
        /// The key of a model is the item's own ID. The list fields are split on semicolons and are
        /// not trimmed.
        /// </summary>
        public ApiKeyModel GetApiKey(Item item)
        {
            if (item == null)
            {
                return null;
            }

            return new ApiKeyModel
            {
                CorsOrigins = GetListField(item, Constants.CorsOriginsFieldId),
                AllowedControllers = GetListField(item, Constants.AllowedControllersFieldId),
                ImpersonationUser = item[Constants.ImpersonationUserFieldId],
                Key = item.ID.ToString()
            };
        }

        /// <summary>
        /// Builds the cache lazily. The local empty list is only the fallback when the root is
        /// missing.
        /// </summary>
        protected virtual IEnumerable<ApiKeyModel> ApiKeys
        {
            get
            {
                var apiKeys = new List<ApiKeyModel>();
                if (_apiKeys == null)
                {
                    Item storageRoot;
                    // Security is disabled while reading the root and its children, so the lookup
                    // works whatever the current user's rights.
                    using (new SecurityDisabler())
                    {
                        storageRoot = GetItem(Constants.ApiKeysRootItemId);
                    }

                    if (storageRoot == null)
                    {
                        _baseLog.SingleWarn(
                            string.Format("{0} Cannot resolve {1} ApiKeysRoot item.", Constants.LogPrefix,
                                Constants.ApiKeysRootItemId), this);
                        return apiKeys;
                    }

                    var items = new List<ApiKeyModel>();
                    using (new SecurityDisabler())
                    {
                        // Only direct children with the API key template count; other items under
                        // the root are skipped.
                        foreach (Item child in storageRoot.GetChildren(ChildListOptions.AllowReuse)
                                                 .Where(item => item.TemplateID == Constants.ApiKeyTemplateId))
                        {
                            var apiKeyModel = GetApiKey(child);
                            if (apiKeyModel != null)
                            {
                                items.Add(apiKeyModel);
                            }
                        }
                    }

                    _apiKeys = items;
                }

                return _apiKeys ?? apiKeys;
            }
        }

        /// <summary>
        /// Drops the cache so the next ApiKeys read reloads from the database; the item event
        /// handler calls this.
        /// </summary>
        public void Reset()
        {
            _apiKeys = null;
        }

        /// <summary>
        /// Returns null when no configuration database resolves, which ApiKeys treats as a missing
        /// root.
        /// </summary>
        protected virtual Item GetItem(ID itemId)
        {
            return ConfigurationDatabase?.GetItem(itemId);
        }

        private static List<string> GetListField(Item item, ID field)
        {
            if (item == null)
            {
                return new List<string>();
            }

            var fieldValue = item[field];
            // For example "A;B" gives ["A","B"], and "A; B" gives ["A"," B"]. An empty field gives
            // an empty list, never null.
            return string.IsNullOrEmpty(fieldValue) ? new List<string>() : fieldValue.Split(';').ToList();
        }
    }
}
