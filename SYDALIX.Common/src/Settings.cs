/*
 * Holds two version-notification switches, seeded from application config keys at construction;
 * XmlSerializer also runs this constructor before applying stored values.
 */
namespace SYDALIX.Common
{
    using System.Configuration;

    public class Settings
    {
        public Settings()
        {
            bool result = true;
            // TryParse sets result to false when the key is missing or not a boolean, so a switch
            // then starts false despite the true preset.
            bool.TryParse(ConfigurationManager.AppSettings["notitfyVersionUpPCAPP"], out result);
            this.NotifyVersionUpPCAPP = result;
            result = true;
            bool.TryParse(ConfigurationManager.AppSettings["notifyVersionUpDevice"], out result);
            this.NotifyVersionUpDevice = result;
        }

        public bool NotifyVersionUpPCAPP { get; set; }

        public bool NotifyVersionUpDevice { get; set; }
    }
}
