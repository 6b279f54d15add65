/*
 * Contract for listing the languages defined for content as LanguageModel entries.
 */
using Sitecore.BlackbirdIntegration.Models;
using Sitecore.Data;
using Sitecore.Globalization;
using System.Collections.Generic;

namespace Sitecore.BlackbirdIntegration.Abstractions
{
  public interface ILocalizationProvider
  {
    IEnumerable<LanguageModel> GetLanguages();
  }
}
