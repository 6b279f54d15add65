/*
 * Reads, creates, edits and removes versions of content items in the database given by
 * Helpers.ContentOperationDatabase, and turns raw string parameters into typed IDs, versions and
 * languages. ParseItemParameters is meant to run first, and its typed results feed the other
 * public methods. Each of those methods finds the item through GetItem, so they all follow the
 * same language and version lookup rules. Methods that change data throw
 * BlackBirdInvalidOperationException when the item cannot be found, while GetFields returns an
 * empty dictionary instead.
 */
using Sitecore.Abstractions;
using Sitecore.BlackbirdIntegration.WebApi;
using Sitecore.BlackbirdIntegration.WebApi.Exceptions;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace Sitecore.BlackbirdIntegration.Abstractions
{
  public class ContentItemsProvider : IContentItemsProvider
  {
    /// <summary>
    /// Logger taken from the container; used only to warn about skipped field keys in
    /// UpdateItemVersion.
    /// </summary>
    private readonly BaseLog _baseLog;

    public ContentItemsProvider(BaseLog baseLog)
    {
      Assert.ArgumentNotNull(baseLog, nameof(baseLog));

      this._baseLog = baseLog;
    }

    public virtual Dictionary<ID,string> GetFields(ID itemId, Language language, Version version)
    {
      var item = GetItem(itemId, language, version);
      var itemFields = new Dictionary<ID, string>();
      if (item == null)
      {
        return itemFields;
      }

      foreach (Field itemField in item.Fields)
      {
        // Fields whose names start with two underscores are skipped, so only the template's own
        // fields are returned, keyed by field ID with their raw stored values.
        if(!itemField.Name.StartsWith("__"))
          itemFields.Add(itemField.ID, itemField.Value);
      }

      return itemFields;
    }

    public virtual Item CreateItemVersion(ID itemId, Language language = null, Version version = null)
    {
      var item = GetItem(itemId, language, version);
      if (item == null)
      {
        throw new BlackBirdInvalidOperationException($"Cannot resolve item. ID: '{itemId}', Version: '{version}', Locale: '{language?.Name}'.");
      }

      // When a version number is given and that version already exists, the existing version is
      // returned and nothing is added. For example, asking for version 2 on an item with versions
      // 1 and 2 returns version 2 unchanged. Otherwise a new version is added.
      if (version != null)
      {
        foreach (var candidateItem in item.Versions.GetVersions())
        {
          if (candidateItem.Version.Number == version.Number)
          {
            return candidateItem;
          }
        }
      }

      return item.Versions.AddVersion();
    }

    public virtual void DeleteItemVersion(ID itemId, Language language = null, Version version = null)
    {
      var item = GetItem(itemId, language, version);
      if (item == null)
      {
        throw new BlackBirdInvalidOperationException($"Cannot resolve item. ID: '{itemId}', Version: '{version}', Locale: '{language?.Name}'.");
      }

      // Removes the version the item was loaded with: the requested version, or the latest one in
      // the language when no version is given.
      item.Versions.RemoveVersion();
    }

    public Item UpdateItemVersion(ID itemId, Dictionary<string, string> fields, Language language = null, Version version = null)
    {
      Assert.ArgumentNotNull(fields, nameof(fields));

      var item = GetItem(itemId, language, version);
      if (item == null)
      {
        throw new BlackBirdInvalidOperationException($"Cannot resolve item. ID: '{itemId}', Version: '{version}', Locale: '{language?.Name}'.");
      }

      // Unlike CreateItemVersion, a requested version that does not exist is an error here, not a
      // reason to add one.
      if (version != null && item.Versions.GetVersions().All(versionedItem => versionedItem.Version.Number != version.Number))
      {
        throw new BlackBirdInvalidOperationException($"Unable to resolve requested item version. ID: '{itemId}', Requested version: '{version}', Locale: '{language?.Name}'.");
      }

      item.Fields.ReadAll();
      foreach (var candidateField in fields)
      {
        // Keys that are not IDs are logged and skipped, and the remaining fields are still
        // written.
        if (ID.IsID(candidateField.Key) == false)
        {
          this._baseLog.Warn($"{Constants.LogPrefix} '{candidateField.Key}' is not valid ID", this);
          continue;
        }

        var fieldId = new ID(candidateField.Key);
        // Each field gets its own EditContext, so every valid key is saved as a separate edit, and
        // fields written before a later failure stay saved.
        using (new EditContext(item))
        {
          item[fieldId] = candidateField.Value;
        }
      }

      return item;
    }

    /// <summary>
    /// Validation stops at the first bad value and reports it in Error, and the parts parsed before
    /// it are still returned. A blank or whitespace locale or version becomes null, meaning no
    /// restriction, and Error is null only when every value parsed.
    /// </summary>
    public virtual (ID Id, Version ItemVersion, Language Language, string Error) ParseItemParameters(string itemId, string locale = null, string version = null)
    {
      ID id;
      if (ID.IsID(itemId))
      {
        id = ID.Parse(itemId);
      }
      else
      {
        return (default, default, default, $"Item ID '{itemId}' is not valid.");
      }

      Version itemVersion = null;
      if (!string.IsNullOrWhiteSpace(version) && !Version.TryParse(version, out itemVersion))
      {
        return (id, itemVersion, default, $"Version '{version}' is not valid.");
      }

      Language language = null;
      if (!string.IsNullOrWhiteSpace(locale) && !Language.TryParse(locale, out language))
      {
        return (id, itemVersion, language, $"Language '{locale}' is not valid.");
      }

      return (id, itemVersion, language, null);
    }

    /// <summary>
    /// Picks the database overload from the arguments that are set. A version without a language is
    /// looked up in Language.Current, and a call with neither uses the plain overload, which loads
    /// the context language and latest version.
    /// </summary>
    protected virtual Item GetItem(ID itemId, Language language = null, Version version = null)
    {
      Assert.ArgumentNotNull(itemId, nameof(itemId));

      if (language != null && version != null)
      {
        return Helpers.ContentOperationDatabase.GetItem(itemId, language, version);
      }

      if (language != null)
      {
        return Helpers.ContentOperationDatabase.GetItem(itemId, language);
      }

      if (version != null)
      {
        return Helpers.ContentOperationDatabase.GetItem(itemId, Language.Current, version);
      }

      return Helpers.ContentOperationDatabase.GetItem(itemId);
    }
  }
}
