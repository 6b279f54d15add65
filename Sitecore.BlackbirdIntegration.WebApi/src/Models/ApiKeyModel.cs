/*
 * Holds one key item's ID string, its semicolon-split lists and its impersonation user.
 */
using System.Collections.Generic;

namespace Sitecore.BlackbirdIntegration.WebApi.Models
{
    public class ApiKeyModel
    {
        public string Key { get; set; }
        public List<string> CorsOrigins { get; set; }
        public List<string> AllowedControllers { get; set; }
        public string ImpersonationUser { get; set; }
    }
}
