using System.Configuration;

namespace SYDALIX.Framework.Constant
{
    /// <summary>
    /// Behaviour switches, read from App.config appSettings under the same names; a missing or
    /// unreadable value keeps the default.
    /// </summary>
    public static class Configuration
    {
        /// <summary>Find the unit through USB notifications (true) or by polling the device count.</summary>
        public static bool ListenUSBEvents = Read("ListenUSBEvents", true);

        /// <summary>Check the update server once at start instead of every second.</summary>
        public static bool SingleServerCheck = Read("SingleServerCheck", false);

        /// <summary>Insert new backup folders at the top of the patch pool.</summary>
        public static bool SaveToTopPool = Read("SaveToTopPool", false);

        public static bool AllowNonContinuousSortList = Read("AllowNonContinuousSortList", false);

        public static bool SingleColorStar = Read("SingleColorStar", false);

        /// <summary>Longest patch comment in TextConst.TextEncoding bytes.</summary>
        public static int CommentMaxLength = int.TryParse(ConfigurationManager.AppSettings["CommentMaxLength"], out var n) ? n : 120;

        private static bool Read(string key, bool fallback)
        {
            return bool.TryParse(ConfigurationManager.AppSettings[key], out var v) ? v : fallback;
        }
    }
}
