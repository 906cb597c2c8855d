/*
 * Sets the UI culture of the current thread and looks up localized strings through a resource
 * manager that must first be supplied with SetResource.
 */
using System.Globalization;
using System.Resources;
using System.Threading;

namespace braronix
{
    public class Lang
    {
        private static ResourceManager _resource_manager;

        /// <summary>
        /// Reduces a culture name to one of three supported ones, for example zh-HK becomes zh-TW
        /// and fr-FR becomes en-US; only the calling thread's UI culture changes.
        /// </summary>
        public static void SetLang(string lang)
        {
            switch (lang)
            {
                case "zh-CHS":
                case "zh-CN":
                    lang = "zh-CHS";
                    break;
                case "zh-CHT":
                case "zh-TW":
                case "zh-HK":
                    lang = "zh-TW";
                    break;
                default:
                    lang = "en-US";
                    break;
            }
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
        }
        public static void SetResource(ResourceManager rm)
        {
            _resource_manager = rm;
        }

        /// <summary>
        /// Without a resource manager it returns an empty string; otherwise the lookup uses the
        /// thread's current UI culture as set by SetLang.
        /// </summary>
        public static string GetString(string key)
        {
            if (_resource_manager == null)
                return string.Empty;
            return _resource_manager.GetString(key);
        }

        /// <summary>
        /// Returns an empty string, not null, when no manager is set.
        /// </summary>
        public static object GetObject(string key)
        {
            if (_resource_manager == null)
                return string.Empty;
            return _resource_manager.GetObject(key);
        }

    }
}
