/*
 * Base window for the app's dialogs. On construction it picks a string resource dictionary from
 * the current UI culture and merges it into the window's resources. Subclasses then read localized
 * text through dict.
 */
using System;
using System.Threading;
using System.Windows;
using SYDALIX.EffectManageAppUI.Properties;

namespace SYDALIX.EffectManageAppUI
{
    public class CommonWindow : Window
    {
        #region variable

        #region Private
        #endregion

        #region Protected
        //Language
        protected ResourceDictionary dict = new ResourceDictionary();
        #endregion

        #region Public
        #endregion

        #endregion
        #region constructor

        public CommonWindow()
        {
            SetLanguageDictionary(Thread.CurrentThread.CurrentUICulture.ToString());
        }

        #endregion
        #region Method

        private void SetLanguageDictionary(string lang)
        {

            // Only exact culture names match. ja-JP loads the Japanese file, while en-US and every
            // other name, such as ja or en-GB, fall back to the default file.
            switch (lang)
            {
                case "en-US":
                    dict.Source = new Uri(@"..\Languages\StringResources.xaml", UriKind.Relative);
                    break;
                case "ja-JP":
                    dict.Source = new Uri(@"..\Languages\StringResource.ja-JP.xaml", UriKind.Relative);
                    break;
                default:
                    dict.Source = new Uri(@"..\Languages\StringResources.xaml", UriKind.Relative);
                    break;
            }
            Resources.MergedDictionaries.Add(dict);
        }
        #endregion
    }
}
