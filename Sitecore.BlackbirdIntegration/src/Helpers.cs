/*
 * Shared helpers for ISO 8601 date formatting, for the database that item operations use, and for
 * URL decoding of field values.
 */
using Sitecore.Data;
using Sitecore.Configuration;
using System;
using System.Web;
using System.Globalization;

namespace Sitecore.BlackbirdIntegration
{
  public static class Helpers
  {
    public static string ToIso(this DateTime dateTime) => dateTime.ToString("o", CultureInfo.InvariantCulture);

    public static Database ContentOperationDatabase
    {
      get
      {
        // Read on each access; 'master' unless the setting overrides it.
        var targetDatabaseOverride = Settings.GetSetting("Sitecore.BlackbirdIntegration.ContentOperationDatabase","master");

        return Sitecore.Configuration.Factory.GetDatabase(targetDatabaseOverride);
      }
    }

    public static string UrlDecode(string encodedText)
    {
      // Decodes twice: for example, '%2520' becomes '%20' and then a space.
      return HttpUtility.UrlDecode(HttpUtility.UrlDecode(encodedText));
    }
  }
}
