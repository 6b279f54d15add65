/*
 * Comparison modes for the search date filters.
 */
namespace Sitecore.BlackbirdIntegration.Enums
{
  public enum DateOperations
  {
    /// <summary>
    /// Used when no operation is given.
    /// </summary>
    GreaterOrEqual,
    LessOrEqual,
    Equal
  }
}
