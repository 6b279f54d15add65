/*
 * One search hit as returned by the Search action, with its dates as ISO 8601 strings.
 */
namespace Sitecore.BlackbirdIntegration.Models
{
  public class SearchItemModel
  {
    public string Id { get; set; }
    public string Name { get; set; }
    public string Language { get; set; }
    /// <summary>
    /// Version number as indexed, kept as text.
    /// </summary>
    public string Version { get; set; }
    public string FullPath { get; set; }
    public string CreatedAt { get; set; }
    public string UpdatedAt { get; set; }
  }
}
