using System;
using System.Configuration;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for Loading.xaml
    /// </summary>
    public partial class Loading : CommonWindow
    {
        private MainWindow _mainWindow;
        /// <summary>
        /// True when the window is only shown for information; it then skips the startup load.
        /// </summary>
        private bool _isLoad = false;
        private readonly Common.Service service = new Common.Service();

        public Loading()
        {
            InitializeComponent();
            var appVersion = ConfigurationSettings.AppSettings["appVersion"];
            var copyRight = ConfigurationSettings.AppSettings["copyright"];
            TxtSystemVertion.Text += ": " + appVersion;
            lblCopyrightStart.Content = "Copyright © ";
            lblYearStart.Content = copyRight.Substring(0,4);
            lblCopyrightEnd.Content = "TORLETOR Corporation All rights reserved.";
        }

        /// <summary>
        /// Chains to the default constructor first, so the labels are filled before the flag and
        /// the header panel change.
        /// </summary>
        public Loading(bool isLoad) : this()
        {
            _isLoad = isLoad;
            HeadPanel.Visibility = System.Windows.Visibility.Visible;
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_isLoad)
            {
                // The thread itself only waits on Dispatcher.Invoke. All startup work runs on the
                // UI thread, because it creates and closes windows.
                var t = new Thread(LoadData);
                t.Start();
            }
        }

        /// <summary>
        /// Startup sequence: create the SYDALIX folder, connect, then either open MainWindow or stop
        /// the app. Any failure ends in the same no-internet message and shutdown.
        /// </summary>
        public void LoadData()
        {
            try
            {
                Dispatcher.Invoke((Action)(() =>
                {
                    try
                    {
                        service.CreateFolderSYDALIX();
                        TextConst.IsConnectedServer = service.ConnectServer();
                        if (service.NoInternet)
                        {
                            MessageDialog.Show(string.Format(dict["NoInternet"].ToString()), false);
                            Application.Current.Shutdown();
                            LogProvider.Instance.Dispose();
                        }
                        else
                        {
                            _mainWindow = new MainWindow();
                            _mainWindow.Show();
                            Close();
                        }
                    }
                    catch (Exception exception)
                    {
                        LogProvider.Instance.WriteLog(@"Load Data: " + exception, LogLevels.Error, 2);
                        MessageDialog.Show(string.Format(dict["NoInternet"].ToString()), false);
                        LogProvider.Instance.Dispose();
                        Application.Current.Shutdown();
                    }
                }
                ));

            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(@"Load Data: " + ex, LogLevels.Error, 2);
                MessageDialog.Show(string.Format(dict["NoInternet"].ToString()), false);
                LogProvider.Instance.Dispose();
                Application.Current.Shutdown();
            }
        }

        private void WindowCloseOnEsc_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var senderElement = sender as UIElement;
            if (senderElement != null)
                senderElement.CaptureMouse();
        }

        /// <summary>
        /// Closes only when the press began on this element, because capture is taken only in the
        /// down handler; the release is then delivered here even if the pointer has left the
        /// element.
        /// </summary>
        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var senderElement = sender as UIElement;
            if (senderElement == null)
                return;
            if (senderElement.IsMouseCaptured)
                Close();

            senderElement.ReleaseMouseCapture();
        }
    }
}
