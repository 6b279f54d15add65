/*
 * Holds the log prefix and the fixed item, template and field IDs that the storage and the event
 * handler use to find and read API key items.
 */
using Sitecore.Data;

namespace Sitecore.BlackbirdIntegration.WebApi
{
    public class Constants
    {
        /// <summary>
        /// Put in front of the warning logged when the root item is missing.
        /// </summary>
        public static readonly string LogPrefix = "[BlackBird] ";

        public static readonly ID ApiKeysRootItemId = new ID("{59B41B5F-E22E-460B-941E-FB64FE8DA8FC}");
        public static readonly ID ApiKeyTemplateId = new ID("{A6868D65-D612-401F-A40A-CD5BA0857B81}");
        public static readonly ID CorsOriginsFieldId = new ID("{780C8E48-FE03-4A73-90DC-9BB5296B95D7}");
        public static readonly ID AllowedControllersFieldId = new ID("{99BA91EC-F0D3-4372-B638-67C2402A2484}");
        public static readonly ID ImpersonationUserFieldId = new ID("{1E7A5AA7-A27D-46FA-BD93-1BFE3C04EFE2}");
    }
}
