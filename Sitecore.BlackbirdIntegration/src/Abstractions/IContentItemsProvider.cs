/*
 * Contract for the item reads and version changes behind the Content controller actions.
 * ParseItemParameters turns raw request strings into the ID, Version and Language the other
 * methods take, and a null language or version means none was given.
 */
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using System.Collections.Generic;

namespace Sitecore.BlackbirdIntegration.Abstractions
{
  public interface IContentItemsProvider
  {
    Dictionary<ID,string> GetFields(ID itemId, Language language = null, Version version = null);
    Item CreateItemVersion(ID itemId, Language language = null, Version version = null);
    void DeleteItemVersion(ID itemId, Language language = null, Version version = null);
    Item UpdateItemVersion(ID itemId, Dictionary<string, string> fields, Language language = null, Version version = null);
    (ID Id, Version ItemVersion, Language Language, string Error) ParseItemParameters(string itemId, string locale, string version);
  }
}
