/*
 * One language entry returned by the Locales action.
 */
namespace Sitecore.BlackbirdIntegration.Models
{
  public class LanguageModel
  {
    public string DisplayName { get; set; }
    public string Language { get; set; }
    /// <summary>
    /// True for the configured default language.
    /// </summary>
    public bool IsPrimary { get; set; }
  }
}
