/*
 * Allows one running instance: startup creates a named system mutex, and if a mutex with that name
 * already exists it loads a string dictionary matching the UI culture, shows its ExistInstance
 * message and requests shutdown. Startup and exit each write a marker line to the shared log.
 */
using System;
using System.Threading;
using System.Windows;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced for as long as the process runs.
        /// </summary>
        private static Mutex onlyOnceApp;

        protected override void OnStartup(StartupEventArgs e)
        {
            bool isOnlyOne;
            // isOnlyOne comes back false when another process already created a mutex with this
            // name.
            onlyOnceApp = new Mutex(true, "E11D6F0D-10AB-4FB1-8A7E-8A07A1E0B279",out isOnlyOne);
            if (!isOnlyOne)
            {
                ResourceDictionary languageDictionary = new ResourceDictionary();
                // Only an exact en-US or ja-JP matches; fr-FR, for example, falls to the default
                // and gets the same English file as en-US.
                switch (Thread.CurrentThread.CurrentUICulture.ToString())
                {
                    case "en-US":
                        languageDictionary.Source = new Uri("..\\Languages\\StringResources.xaml", UriKind.RelativeOrAbsolute);
                        break;
                    case "ja-JP":
                        languageDictionary.Source = new Uri("..\\Languages\\StringResource.ja-JP.xaml", UriKind.RelativeOrAbsolute);
                        break;
                    default:
                        languageDictionary.Source = new Uri("..\\Languages\\StringResources.xaml", UriKind.RelativeOrAbsolute);
                        break;
                }
                MessageDialog.Show(string.Format(languageDictionary["ExistInstance"].ToString()), "Error", false);
                // Shutdown is only requested here; the method carries on and the log line below
                // still runs.
                Current.Shutdown();
            }
            SYDALIX.Framework.Common.LogProvider.Instance.WriteLog("-----------------------------------Application is already running.---------------------\n\n");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SYDALIX.Framework.Common.LogProvider.Instance.WriteLog("-------------------------------------------Exit App--------------------------------------\n");
        }
    }
}
