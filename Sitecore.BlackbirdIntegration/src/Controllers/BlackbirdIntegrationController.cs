/*
 * Exposes item content, version changes, the language list and search as JSON actions. The four
 * Content actions share one action name and are told apart by HTTP verb: GET reads fields, POST
 * adds a version, PUT writes fields and DELETE removes a version. Each of them runs as
 * SitecoreUser from the base controller and parses the raw itemId, locale and version through
 * ParseItemParameters. On a parse error each throws BlackBirdInvalidOperationException before
 * touching any data. Locales and Search pass their arguments straight to their providers.
 */
using Sitecore.BlackbirdIntegration.Abstractions;
using Sitecore.BlackbirdIntegration.Enums;
using Sitecore.BlackbirdIntegration.WebApi;
using Sitecore.BlackbirdIntegration.WebApi.Abstractions;
using Sitecore.BlackbirdIntegration.WebApi.Exceptions;
using Sitecore.Diagnostics;
using Sitecore.Security.Accounts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Sitecore.BlackbirdIntegration.Controllers
{
  public class BlackbirdIntegrationController : BaseController
  {
    /// <summary>
    /// Shared action name that routes all four item operations to the same URL segment, separated
    /// only by HTTP verb.
    /// </summary>
    private const string ContentActionName = "Content";
    private readonly IContentItemsSearchProvider _searchProvider;
    private readonly IContentItemsProvider _contentItemsProvider;
    private readonly ILocalizationProvider _localizationProvider;

    public BlackbirdIntegrationController(IApiKeyManager apiKeyManager, IApiKeyStorage apiKeyStorage, IContentItemsSearchProvider searchProvider, IContentItemsProvider contentItemsProvider, ILocalizationProvider localizationProvider) : base(apiKeyManager, apiKeyStorage)
    {
      Assert.ArgumentNotNull(searchProvider, nameof(searchProvider));
      Assert.ArgumentNotNull(contentItemsProvider, nameof(contentItemsProvider));
      Assert.ArgumentNotNull(localizationProvider, nameof(localizationProvider));

      this._searchProvider = searchProvider;
      this._contentItemsProvider = contentItemsProvider;
      this._localizationProvider = localizationProvider;
    }

    [HttpPut]
    [ActionName(ContentActionName)]
    public ActionResult UpdateContent(string itemId, Dictionary<string, string> fields, string version = null, string locale = null)
    {
      // The switch makes the item reads and edits below run as SitecoreUser, and the previous user
      // comes back when the block ends.
      using (new UserSwitcher(SitecoreUser, true))
      {
        var (id, itemVersion, language, error) = this._contentItemsProvider.ParseItemParameters(itemId, locale, version);

        if (error != null)
        {
          throw new BlackBirdInvalidOperationException(error);
        }

        // Field values are decoded with Helpers.UrlDecode before writing. Keys pass through
        // unchanged and are checked as IDs later by the provider.
        var itemFields = fields.ToDictionary(field => field.Key,
          field => Helpers.UrlDecode(field.Value));

        var item = this._contentItemsProvider.UpdateItemVersion(id, itemFields, language, itemVersion);
        // The reported version is the one actually edited, which is the latest one when no version
        // was requested.
        return this.JsonNet(new { Message = $"Item version is updated. ID: {itemId}, Version: {item.Version.Number}, Locale: {locale}." });
      }
    }

    [HttpPost]
    [ActionName(ContentActionName)]
    public ActionResult CreateContent(string itemId, string version = null, string locale = null)
    {
      using (new UserSwitcher(SitecoreUser, true))
      {
        var (id, itemVersion, language, error) = this._contentItemsProvider.ParseItemParameters(itemId, locale, version);

        if (error != null)
        {
          throw new BlackBirdInvalidOperationException(error);
        }

        var createdItem = this._contentItemsProvider.CreateItemVersion(id, language, itemVersion);
        // Guard for a null result from the provider, reported with the name of the user the call
        // ran as.
        if (createdItem == null)
        {
          throw new InvalidOperationException($"Unable to create item version. ID: {itemId}, Version: {version}, Locale: {locale}, User: { Sitecore.Context.GetUserName()}.");
        }

        return this.JsonNet(new
        {
          Message =
            $"Item version is created. ID: {itemId}, Version: {createdItem.Version.Number}, Locale: {locale}.",
          CreatedVersion = createdItem.Version.Number
        });
      }
    }

    [HttpDelete]
    [ActionName(ContentActionName)]
    public ActionResult DeleteContent(string itemId, string version = null, string locale = null)
    {
      using (new UserSwitcher(SitecoreUser, true))
      {
        var (id, itemVersion, language, error) = this._contentItemsProvider.ParseItemParameters(itemId, locale, version);

        if (error != null)
        {
          throw new BlackBirdInvalidOperationException(error);
        }

        this._contentItemsProvider.DeleteItemVersion(id, language, itemVersion);
        // The message echoes the raw version string, which is empty when no version was given.
        return this.JsonNet(new { Message = $"Item version is removed. ID: {itemId}, Version: {version}, Locale: {locale}." });
      }
    }

    [HttpGet]
    [ActionName(ContentActionName)]
    public ActionResult GetContent(string itemId, string version = null, string locale = null)
    {
      using (new UserSwitcher(SitecoreUser, true))
      {
        var (id, itemVersion, language, error) = this._contentItemsProvider.ParseItemParameters(itemId, locale, version);

        if (error != null)
        {
          throw new BlackBirdInvalidOperationException(error);
        }

        // Returns field ID to value pairs; an unknown item gives an empty dictionary, not an
        // error.
        var content = this._contentItemsProvider.GetFields(id, language, itemVersion);
        return this.JsonNet(content);
      }
    }

    [HttpGet]
    public ActionResult Locales()
    {
      var languages = this._localizationProvider.GetLanguages();
      return this.JsonNet(languages);
    }

    [HttpGet]
    public ActionResult Search(string rootPath = null, DateTime? createdAt = null, DateOperations? createdOperation = null, DateTime? updatedAt = null, DateOperations? updatedOperation = null, string locale = null, string version = null, bool? isPublished = null, int? page = null, int? pageSize = null)
    {
      // All filter and paging arguments go to the search provider unchanged; the request names
      // createdAt and updatedAt map to its created and updated parameters.
      var results = this._searchProvider.Search(rootPath, createdAt, createdOperation, updatedAt, updatedOperation, locale, version, isPublished, page, pageSize);
      return this.JsonNet(results);
    }
  }
}
