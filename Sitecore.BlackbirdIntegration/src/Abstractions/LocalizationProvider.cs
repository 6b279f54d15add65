/*
 * Lists the languages defined in the content operation database as LanguageModel entries. The
 * entry whose name matches the configured default language, ignoring case, is marked as primary.
 * The list is built right away, so the database is read during the call.
 */
using System;
using System.Linq;
using Sitecore.BlackbirdIntegration.Models;
using Sitecore.Data.Managers;
using Sitecore.Data;
using Sitecore.Globalization;
using System.Collections.Generic;

namespace Sitecore.BlackbirdIntegration.Abstractions
{
  public class LocalizationProvider : ILocalizationProvider
  {
    public IEnumerable<LanguageModel> GetLanguages()
    {
      var defaultLanguage = Sitecore.Configuration.Settings.DefaultLanguage;
      return LanguageManager.GetLanguages(Helpers.ContentOperationDatabase).Select(language => new LanguageModel
      {
        DisplayName = language.GetDisplayName(),
        Language = language.Name,
        IsPrimary = string.Equals(language.Name, defaultLanguage, StringComparison.InvariantCultureIgnoreCase)
      }).ToList();
    }
  }
}
