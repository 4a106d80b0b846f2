/*
 * Runs the main window that follows one device's connection, switches between an effect panel and
 * a patch panel, and shows storage use, synchronization and server status. The constructor hooks
 * power, unhandled-exception and device-change events, and routes the device property's two
 * synchronization events through one delayed notifier. Window_Loaded builds both panels and starts
 * one-second polling loops on worker threads. The loops stop once Window_Closing sets
 * _isWindowClose, and they send all UI work through Dispatcher.BeginInvoke. Connection state lives
 * in _property and the static TextConst flags: FirstConnect true means the next connected poll
 * must run the first-connect steps, and Disconnect sets it back to true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SYDALIX.Common;
using SYDALIX.Common.InterfaceCommon;
using SYDALIX.Core;
using SYDALIX.Core.ObjectComponent;
using SYDALIX.EffectManageAppUI.Properties;
using SYDALIX.EffectManageAppUI.UndoRedo;
using SYDALIX.Framework;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using SYDALIX.Multimedia.Midi;
using InputDevice = SYDALIX.Multimedia.Midi.InputDevice;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : CommonWindow
    {
        /// <summary>
        /// Signature of SynchronizationChanged and of the one-shot handler that Eject_Click
        /// registers on it.
        /// </summary>
        public delegate void BoolHandler(bool value);

        /// <summary>
        /// Starting value handed to Values in ListeningChangedDeviceCount; it is reset to 0 each
        /// time that loop starts.
        /// </summary>
        private static int deviceInputCount;
        /// <summary>
        /// Shared sync-indicator images, loaded from embedded resources through
        /// LoadBitmapFromResource when the type initializes; NoneImage also blanks the device image
        /// when offline.
        /// </summary>
        public static BitmapImage NoneImage = LoadBitmapFromResource("Resource\\none-image.png");
        public static BitmapImage UploadImage = LoadBitmapFromResource("Resource\\upload.png");
        public EffectPanel EffectPanel;
        private ICommon _interactSys;
        /// <summary>
        /// Undo stack for patch edits; it is checked before every undo and cleared whenever the
        /// patch screen is opened.
        /// </summary>
        private IUndoRedo _undoRedo = UndoRedoImp.Create();
        private DeviceProperty _property = DeviceProperty.Instance();
        private AppSettings appSettings = AppSettings.Instance;
        /// <summary>
        /// Merges the property's SynchronizationChange and NonLockSynchronizationChange into one
        /// stream that OnSynchronizationChanged receives.
        /// </summary>
        private DelayedChangeNotifier<bool> _syncChangeNotifier;
        /// <summary>
        /// Set first thing in Window_Closing; ListeningChangedDeviceCount, Listening and
        /// ListeningServer check it on each pass and stop.
        /// </summary>
        private bool _isWindowClose;
        /// <summary>
        /// Records that a device came online before Window_Loaded created PatchPanel, so
        /// Window_Loaded loads the device into the new panel.
        /// </summary>
        private bool queueLoadPatchIndex;
        private Effecter _effecter = new Effecter();
        private readonly Service service = new Service();
        /// <summary>
        /// Set when a suspend disconnects a live device, so the next resume reconnects; every
        /// resume clears it.
        /// </summary>
        private bool connectOnWake;
        /// <summary>
        /// Holds the last synchronization value reported by the notifier; while it is true,
        /// Eject_Click waits instead of disconnecting at once.
        /// </summary>
        private bool delayEject;
        /// <summary>
        /// Keeps repeated eject clicks during synchronization from stacking more than one pending
        /// handler.
        /// </summary>
        private bool ejectQueued;
        /// <summary>
        /// 1 while the effect panel is shown (the start state) and 0 while the patch panel is
        /// shown; undo keys and the patch context menu act only at 0.
        /// </summary>
        private int _screen = 1;

        public PatchPanel PatchPanel { get; set; }

        public bool IsVersionUpPCApp { get; set; }

        public bool IsVersionUpDevice { get; set; }

        /// <summary>
        /// The attribute demands ControlAppDomain permission, which hooking
        /// AppDomain.UnhandledException below needs under code access security. The device-change,
        /// power and synchronization handlers are wired before any device work starts.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
        public MainWindow()
        {   
            InitializeComponent();
            CheckLanguagesSystem();
            if (!TextConst.FirstConnect)
            {
                // EffectPanel is only assigned in Window_Loaded, so this field read happens before
                // that assignment.
                if (EffectPanel.DgEffectClient.Items.Count > 0)
                {
                    EffectPanel.LoadToDataGrid();
                }
            }
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += MyHandler;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            _interactSys = new CommonImp();
            _interactSys.NotificationFolderDevice();
            _interactSys.DeviceChanged += OnDeviceChanged;

            // True is registered as an instant value, and only changes are reported. A switch to
            // synchronizing should therefore reach the UI at once, while other values follow the
            // 500 and 10000 wait settings.
            _syncChangeNotifier = new DelayedChangeNotifier<bool>();
            _syncChangeNotifier.WaitTime = 500;
            _syncChangeNotifier.MaxWaitTime = 10000;
            _syncChangeNotifier.NotifyOnChangeOnly = true;
            _syncChangeNotifier.InstantNotifyValues.Add(true);

            // Both the locking and the non-locking synchronization events feed the same notifier,
            // so subscribers see one combined on/off signal.
            _property.SynchronizationChange += _syncChangeNotifier.Change;
            _property.NonLockSynchronizationChange += _syncChangeNotifier.Change;
            _syncChangeNotifier.Changed += OnSynchronizationChanged;

            // A real device without window-message USB notifications is found by polling the
            // input-device count instead. OnSourceInitialized handles the case where USB events
            // are used.
            if (TextConst.IsRealDevice && !Configuration.ListenUSBEvents)
            {
                Task.Run((Action)ListeningChangedDeviceCount);
            }
        }

        /// <summary>
        /// SystemEvents raises this off the UI thread, so disconnects go through the dispatcher. On
        /// resume, a link that is still marked connected is rebuilt with Disconnect then Connect. A
        /// link this handler dropped at suspend is restored through connectOnWake.
        /// </summary>
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    if (_property.IsConnected)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                                               {
                                                   Disconnect();
                                                   Connect();
                                               }));
                    }
                    else if (connectOnWake)
                    {
                        Connect();
                    }

                    // Cleared on every resume, so a later manual disconnect is not undone by the
                    // next wake.
                    connectOnWake = false;
                    break;
                case PowerModes.Suspend:
                    if (_property.IsConnected)
                    {
                        connectOnWake = true;
                        Dispatcher.BeginInvoke(new Action(Disconnect));
                    }
                    break;
            }
        }

        /// <summary>
        /// Logs the exception and whether the runtime is terminating, then shows a localized error.
        /// The finally block closes the window even if logging or the dialog throws.
        /// </summary>
        private void MyHandler(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                var e = (Exception)args.ExceptionObject;
                LogProvider.Instance.WriteLog("MyHandler caught : " + e, LogLevels.Error);
                LogProvider.Instance.WriteLog(string.Format("Runtime terminating: {0}", args.IsTerminating), LogLevels.Error);
                MessageDialog.Show(String.Format(dict["ErrorProgram"].ToString()), false);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Online: fetch the device icon, close message dialogs marked CloseOnConnect, repaint, and
        /// load the device into the patch panel, or queue that load if the panel does not exist
        /// yet. Offline: clear the UI, unload the patches and drop any queued load.
        /// </summary>
        private void OnDeviceChanged(bool isOnline)
        {
            if (isOnline)
            {
                _interactSys.GetIconDevice();
                if (Dispatcher.CheckAccess())
                {
                    CloseWindowsOnConnect();
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(CloseWindowsOnConnect));
                }

                RefreshUi();
                if (PatchPanel != null)
                {
                    PatchPanel.LoadDevice();
                }
                else
                {
                    queueLoadPatchIndex = true;
                }
            }
            else
            {
                RefreshUi(false);
                if (PatchPanel != null)
                {
                    PatchPanel.UnloadDevice();
                }
                queueLoadPatchIndex = false;
            }
        }

        /// <summary>
        /// Closes only MessageDialog instances whose CloseOnConnect is set and leaves every other
        /// window open. It enumerates Application.Current.Windows, so callers marshal it to the UI
        /// thread.
        /// </summary>
        private void CloseWindowsOnConnect()
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (!(window is MessageDialog))
                {
                } 
                else if (((MessageDialog)window).CloseOnConnect)
                {
                    window.Close();
                }
            }
        } 

        /// <summary>
        /// The icon comes from the live property flags, not from the argument, so UploadImage stays
        /// while either the locking or the non-locking flag is still set.
        /// </summary>
        private void OnSynchronizationChanged(bool isSynchronizing)
        {
            var icon = _property.Synchronizing || _property.NonLockSync ? UploadImage : NoneImage;
            // delayEject is updated before SynchronizationChanged fires, so a click during the
            // event already sees the new state.
            delayEject = isSynchronizing;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => { Synchronizing(icon); }));
            }
            else
            {
                Synchronizing(icon);
            }

            // Raised after the icon update. A false value here is what lets a pending eject from
            // Eject_Click go ahead.
            if (SynchronizationChanged == null)
            {
                return;
            }

            SynchronizationChanged(isSynchronizing);
        }

        public event BoolHandler SynchronizationChanged;

        /// <summary>
        /// The window handle exists only from this point, so the USB notification hook and
        /// registration go here. The first connect runs on a background thread so the UI is not
        /// blocked. After it returns, IsFirstConnectDevice is cleared.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            if (Configuration.ListenUSBEvents && TextConst.IsRealDevice)
            {
                var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                if (source != null)
                {
                    var device = new SYDALIX.Common.Device(InputDevice.DeviceCount, _interactSys);
                    device.ConnectException += HandleConnectException;

                    source.AddHook(device.HandleDeviceChange);
                    SYDALIX.Common.Device.RegisterUsbDeviceNotification(source.Handle);

                    new Thread(() =>
                               {
                                   device.Connect();
                                   TextConst.IsFirstConnectDevice = false;
                               }) {IsBackground = true}.Start();
                }
            }
        }

        /// <summary>
        /// Connects only when the count rises while disconnected. For example, 0 to 1 connects,
        /// while 1 to 0 or 2 to 1 does nothing. It runs on the polling thread.
        /// </summary>
        private void OnDeviceCountChanged(object sender, ValueChangedEventArgs e)
        {
            if (!_property.IsConnected && e.LastValue < e.NewValue)
            {
                Connect();
            }
        }

        /// <summary>
        /// Only a successful first call passes IsFirstConnectDevice as true. If ConnectDevice
        /// throws, the flag stays set and the exception goes to HandleConnectException.
        /// </summary>
        private void Connect()
        {
            try
            {
                _interactSys.ConnectDevice(TextConst.IsFirstConnectDevice);
                TextConst.IsFirstConnectDevice = false;
            }
            catch (Exception ex)
            {
                HandleConnectException(ex);
            }
        }

        /// <summary>
        /// Shows a message chosen by exception type, on the UI thread. An OutputDeviceException
        /// whose message contains MEMORY in any case shows a memory message and closes the window.
        /// FileNotFoundException shows a missing-list message. NotSupportedException shows a
        /// message only if the server check fails. Other exception types are dropped silently.
        /// </summary>
        private void HandleConnectException(Exception ex)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                                              {
                                                  if (ex is OutputDeviceException && ex.Message.ToUpper().Contains("MEMORY"))
                                                  {
                                                      MessageDialog.Show(dict["NotEnoughMemory"].ToString(), false);
                                                      Close();
                                                  }
                                                  else if (ex is FileNotFoundException)
                                                  {
                                                      MessageDialog.Show(dict["NoZDLList"].ToString(), false);
                                                  }
                                                  else if (ex is NotSupportedException)
                                                  {
#pragma warning disable 612
                                                      // Warning 612 (use of an obsolete member) is
                                                      // suppressed around this call; the third argument is
                                                      // passed as 3 here, unlike in ListeningServer.
                                                      if (!service.CheckConnectToServer(Path.Combine(Service.ServerAddress, "AllZDL2.lst"), 3))
#pragma warning restore 612
                                                      {
                                                          MessageDialog.Show(String.Format(dict["NoFileFound"].ToString()), false);
                                                      }
                                                  }
                                              }));
        }

        /// <summary>
        /// Samples InputDevice.DeviceCount once a second until the window closes. The Values object
        /// compares readings and raises OnDeviceCountChanged, so Connect may run on this worker
        /// thread.
        /// </summary>
        private void ListeningChangedDeviceCount()
        {
            deviceInputCount = 0;
            var values = new Values(deviceInputCount);
            values.ValueChanged += OnDeviceCountChanged;

            while (!_isWindowClose)
            {
                values.Value = InputDevice.DeviceCount;
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Order matters here. The panels must exist before LoadDevice or UnloadDevice, and before
        /// the background loops that touch them start. A simulated device (IsRealDevice false) is
        /// connected here and always loaded. RefreshUi is flagged so Listening repaints on its next
        /// pass. Any failure is only logged, and the window stays up in whatever state it reached.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                                                  {
                                                      RefreshIconServer(TextConst.IsConnectedServer);
                                                  })); 

                if (!TextConst.IsRealDevice)
                {
                    SYDALIX.Common.Device.ConnectDevice();
                }
                EffectPanel = new EffectPanel(_interactSys, this);
                EffectPanel.dict = dict;
                 
                PatchPanel = new PatchPanel(_interactSys, this);
                PatchPanel.dict = dict;

                // For example, if OnDeviceChanged(true) ran before this point, queueLoadPatchIndex
                // is true and the device is loaded now instead of unloaded.
                if (queueLoadPatchIndex || !TextConst.IsRealDevice)
                {
                    PatchPanel.LoadDevice();
                }
                else
                {
                    PatchPanel.UnloadDevice();
                }
                this.mainPanel.Children.Add(EffectPanel);
                TextConst.RefreshUi = true;

                SetCheckMenuControl();
                Dispatcher.BeginInvoke(new Action(CheckUpdatePc));

                Task.Run(new Action(Listening));
                if (!Configuration.SingleServerCheck)
                {
                    Task.Run(new Action(ListeningServer));
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);

            }
        }

        private void Click_Device(object sender, MouseButtonEventArgs e)
        {
            DisplayDeviceInformation();
        }

        /// <summary>
        /// Does nothing while disconnected. HelpItem_SubmenuOpened also disables the matching menu
        /// item in that state.
        /// </summary>
        private void DisplayDeviceInformation()
        {
            if (!_property.IsConnected)
            {
                return;
            }

            var propertyDevice = new PropertyDevice();
            propertyDevice.SetTextName(":    " + _interactSys.GetDeviceName());
            propertyDevice.SetTextVersion(":    " + _property.ComVersion);
            propertyDevice.Owner = this;
            propertyDevice.ShowDialog();
        }

        /// <summary>
        /// While synchronization is active, eject becomes a one-shot handler. It disconnects when
        /// SynchronizationChanged next reports false and then unsubscribes itself. A report of true
        /// leaves it waiting. If the device has already disconnected by then, the handler only
        /// cleans up. Without synchronization, the device disconnects at once.
        /// </summary>
        private void Eject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (delayEject)
                {
                    if (!ejectQueued)
                    {
                        ejectQueued = true;
                        // The handler is declared as null first so the anonymous method can refer
                        // to itself when it unsubscribes in finally.
                        BoolHandler handler = null;
                        handler = delegate(bool synchronizing)
                                  {
                                      if (!synchronizing)
                                      {
                                          try
                                          {
                                              if (!_property.IsConnected)
                                              {
                                                  return;
                                              }

                                              // SynchronizationChanged can arrive off the UI
                                              // thread, as OnSynchronizationChanged's CheckAccess
                                              // shows, so Disconnect is marshalled when needed.
                                              if (Dispatcher.CheckAccess())
                                              {
                                                  Disconnect();
                                              }
                                              else
                                              {
                                                  Dispatcher.BeginInvoke(new Action(Disconnect));
                                              }
                                          }
                                          catch (Exception ex)
                                          {
                                              LogProvider.Instance.WriteLog("Eject_Click" + ex, LogLevels.Error);
                                          }
                                          finally
                                          {
                                              ejectQueued = false;
                                              SynchronizationChanged -= handler;
                                          }
                                      }
                                  };
                        SynchronizationChanged += handler;
                    }
                }
                else
                {
                    if (!_property.IsConnected)
                    {
                        return;
                    }

                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog("Eject_Click" + ex, LogLevels.Error);
            }
        }
     
        /// <summary>
        /// Ctrl+Z undoes only on the patch screen (_screen 0), with a non-empty stack and a panel
        /// that allows undo. Modifiers must be exactly Control, so Ctrl+Shift+Z is ignored. Left
        /// Ctrl+C shows the ControlItem menu.
        /// </summary>
        private void MainWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var originalSource = e.OriginalSource as UIElement;
            if (!_undoRedo.IsStackUndoEmpty() && !PatchPanel.NoUndo && !PatchPanel.IsTextChange && Keyboard.Modifiers == ModifierKeys.Control && originalSource != null && e.Key == Key.Z && _screen == 0)
            {
                PatchPanel.Undo();
            }

            if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) && originalSource != null && e.Key == Key.C)
            {
                ControlItem.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Opens the Loading window modally with true as its argument, owned by this window.
        /// </summary>
        private void VersionMenu_Click(object sender, RoutedEventArgs e)
        {
            new Loading(true) {Owner = this}.ShowDialog();
        }

        /// <summary>
        /// Resolves the localized manual path against the entry assembly's folder and opens it with
        /// the shell's default handler. Failures are only logged.
        /// </summary>
        private void ManualMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FileInfo fi = new FileInfo(Assembly.GetEntryAssembly().Location);
                System.Diagnostics.Process.Start(Path.Combine(fi.Directory.FullName, dict["UserManualPath"].ToString()));                
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }

        /// <summary>
        /// Flips the notify setting, swaps the menu icon between a check mark and the blank image,
        /// and saves settings at once.
        /// </summary>
        private void VersionPCApp(object sender, RoutedEventArgs e)
        {
            IsVersionUpPCApp = !IsVersionUpPCApp;
            string uriSource = IsVersionUpPCApp ? "Resource/check.png" : "Resource\\none-image.png";
            VersionUpPCApp.Icon = new Image()
                                  {
                                      Source =
                                          new System.Windows.Media.Imaging.BitmapImage(new Uri(uriSource, UriKind.Relative))
                                  };
            appSettings.Settings.NotifyVersionUpPCAPP = IsVersionUpPCApp;
            appSettings.Save();
        }

        /// <summary>
        /// Same toggle-and-persist pattern as VersionPCApp, for device version notices.
        /// </summary>
        private void VersionDeviceApp(object sender, RoutedEventArgs e)
        {
            IsVersionUpDevice = !IsVersionUpDevice;
            string uriSource = IsVersionUpDevice ? "Resource/check.png" : "Resource\\none-image.png";
            VersionUpDevice.Icon = new Image()
                                   {
                                       Source =
                                           new System.Windows.Media.Imaging.BitmapImage(
                                               new Uri(uriSource, UriKind.Relative))
                                   };

            appSettings.Settings.NotifyVersionUpDevice = IsVersionUpDevice;
            appSettings.Save();
        }

        /// <summary>
        /// Acts only while the patch screen is shown (_screen 0) and the left button is down.
        /// SwitchScreen(0) shows the effect panel.
        /// </summary>
        private void btnEffect_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_screen != 1 && e.LeftButton == MouseButtonState.Pressed)
            {
                SwitchScreen(0);
            }
        }

        /// <summary>
        /// Acts only while the effect screen is shown (_screen 1). SwitchScreen(1) shows the patch
        /// panel.
        /// </summary>
        private void btnPatch_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_screen != 0 && e.LeftButton == MouseButtonState.Pressed)
            {
                SwitchScreen(1);
            }
        }

        /// <summary>
        /// _isWindowClose is set first, so the polling loops stop within about a second. A real
        /// device is disconnected, working folders are emptied, and temp folders are deleted
        /// recursively. A missing temp folder makes Directory.Delete throw and skips the later
        /// steps. The log provider is disposed last, so nothing can be logged afterwards.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                _isWindowClose = true;
                if (TextConst.IsRealDevice)
                {
                    _interactSys.DisconnectDevice();
                }
                _interactSys.EmptyFile(TextConst.FolderPatchEffect);
                _interactSys.EmptyFile(TextConst.folderPatchDump);
                Directory.Delete(TextConst.folderTemp, true);
                Directory.Delete(TextConst.folderDatabackupTemp, true);
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(" Window_Closing " + ex, LogLevels.Error);
            }
            finally
            {
                LogProvider.Instance.Dispose();
            }
        }

        /// <summary>
        /// Worker-thread loop, once a second. While connected and FirstConnect is set, it runs the
        /// one-time connect steps: mark synchronizing, check device and effect updates, queue
        /// effect loads at idle priority, and reload patches if the dump folder has files. An empty
        /// device name calls ConnectServer and ends the loop for good. An exception skips the
        /// sleep, so the next pass starts at once.
        /// </summary>
        private void Listening()
        {
            while (true)
            {
                if (_isWindowClose)
                {
                    return;
                }

                try
                {
                    if (_property.IsConnected)
                    {
                        if (TextConst.FirstConnect)
                        {
                            // In this loop, the only line that sets Synchronizing back to false is
                            // the patch reload below, which runs only when dump files exist.
                            _property.Synchronizing = true;

                            CheckUpdateDevice();
                            GetListUpdateEffect();
                            this.Dispatcher.BeginInvoke((Action)delegate
                                                              {
                                                                  EffectPanel.LoadEffectToServer(true);
                                                              }, DispatcherPriority.ApplicationIdle, null);
                            Dispatcher.BeginInvoke((Action)delegate
                                                             {
                                                                 EffectPanel.LoadToDataGrid();
                                                             }, DispatcherPriority.ApplicationIdle, null);
                            if (!TextConst.IsRealDevice)
                            {
                                _interactSys.GetIconDevice();
                            }
                            // Clearing FirstConnect makes this block run once per connection.
                            // Disconnect sets it back to true.
                            TextConst.FirstConnect = false;
                            TextConst.RefreshUi = true;
                            if (PatchPanel != null)
                            {
                                // Dump files left by the connect step mean the patch grid and pool
                                // must be reloaded. The reload is queued at idle priority so it
                                // follows the effect loads queued above.
                                var files = Directory.GetFiles(TextConst.folderPatchDump);
                                if (files.Length > 0)
                                {
                                    Dispatcher.BeginInvoke((Action)delegate
                                    {
                                        _property.Synchronizing = true;
                                        PatchPanel.DgPatchClient_OnLoaded(null, null);
                                        
                                        _property.Synchronizing = true;
                                        PatchPanel.PoolReload();
                                        _property.Synchronizing = false;
                                        
                                    }, DispatcherPriority.ApplicationIdle, null);
                                    PatchPanel.IsEject = false;
                                }
                            }                          
                        }

                        if (TextConst.RefreshUi)
                        {
                            TextConst.RefreshUi = false;
                            Dispatcher.BeginInvoke(new Action(RefreshUi));
                        }

                        if (string.IsNullOrEmpty(_interactSys.GetDeviceName()))
                        {
                            service.ConnectServer();
                            break;
                        }
                    }
                    else
                    {
                        // For example, if a connected device is lost, FirstConnect is still false.
                        // The reset and error dialog fire once, and setting FirstConnect to true
                        // stops a repeat on the next pass unless IsDisconnected is raised again.
                        if (!TextConst.FirstConnect || _property.IsDisconnected)
                        {
                            TextConst.FirstConnect = true;
                            _property.IsDisconnected = false;
                            Dispatcher.BeginInvoke(new Action(delegate
                            {
                                Disconnect();
                                MessageDialog.Show(String.Format(dict["ErrorWriteFile"].ToString()), true);                              
                            })
                            );
                        }
                        // Keeps the repaint flag set while disconnected, so the first connected
                        // pass refreshes storage and icon.
                        TextConst.RefreshUi = true;
                    }
                    Thread.Sleep(1000);
                }
                catch (Exception ex)
                {
                    FunctionCommons.LogException(ex);
                }
                
            }
        }

        /// <summary>
        /// Polls server reachability once a second, stores it in TextConst and repaints the server
        /// icon on the UI thread. It starts only when SingleServerCheck is false. Otherwise the
        /// icon keeps the value drawn in Window_Loaded.
        /// </summary>
        private void ListeningServer()
        {
            while (!_isWindowClose)
            {
#pragma warning disable 612
                TextConst.IsConnectedServer = service.CheckConnectToServer(Path.Combine(Service.ServerAddress, "AllZDL2.lst"));
#pragma warning restore 612
                Dispatcher.BeginInvoke(new Action(() =>
                                                  {
                                                      RefreshIconServer(TextConst.IsConnectedServer);
                                                  }));
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Copies the saved notify preferences into the properties. The check icon is set only for
        /// true values; false leaves the menu icon as it was.
        /// </summary>
        private void SetCheckMenuControl()
        {
            try
            {
                IsVersionUpPCApp = appSettings.Settings.NotifyVersionUpPCAPP;
                IsVersionUpDevice = appSettings.Settings.NotifyVersionUpDevice;
                if (IsVersionUpPCApp)
                {
                    VersionUpPCApp.Icon = new Image() { Source = new BitmapImage(new Uri("/Resource/check.png", UriKind.Relative)) };
                }
                if (IsVersionUpDevice)
                {
                    VersionUpDevice.Icon = new Image() { Source = new BitmapImage(new Uri("/Resource/check.png", UriKind.Relative)) };
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }
      
        /// <summary>
        /// Deferred to ApplicationIdle. Both panels are removed and the chosen one is added back.
        /// Argument 0 shows the effect panel and sets _screen to 1. Any other value clears the undo
        /// stack, shows the patch panel and sets _screen to 0. PatchPanel.Unload runs in both
        /// directions.
        /// </summary>
        private void SwitchScreen(int i)
        {
            Dispatcher.BeginInvoke((Action)delegate
            {
                ImageSourceConverter c = new ImageSourceConverter();
                BrushConverter bc = new BrushConverter();
                PatchContextMenu.IsOpen = false;
                PatchPanel.Unload();
                this.mainPanel.Children.Remove(PatchPanel);
                this.mainPanel.Children.Remove(EffectPanel);
                if (i == 0)
                {
                    this.mainPanel.Children.Add(EffectPanel);
                    btnEffect.Source = new BitmapImage(new Uri("/Resource/effect_focus.png", UriKind.Relative));
                    btnPatch.Source = new BitmapImage(new Uri("/Resource/patch.png", UriKind.Relative));
                    FootterPanel.Background = (Brush)bc.ConvertFrom("#6694b8");
                    _screen = 1;
                }
                else
                {
                    _undoRedo.Clear();
                    this.mainPanel.Children.Add(PatchPanel);
                    btnEffect.Source = new BitmapImage(new Uri("/Resource/effect.png", UriKind.Relative));
                    btnPatch.Source = new BitmapImage(new Uri("/Resource/patch_focus.png", UriKind.Relative));
                    FootterPanel.Background = (Brush)bc.ConvertFrom("#FFFAAC56");
                    _screen = 0;
                }
            }, DispatcherPriority.ApplicationIdle, null);
        }

        /// <summary>
        /// Parameterless form, so the method can be passed as an Action to Dispatcher.BeginInvoke.
        /// </summary>
        public void RefreshUi()
        {
            RefreshUi(true);
        }

        /// <summary>
        /// Online, it shows the storage-use percentage: for example, total 2000 and free 500 give
        /// used 1500, and 1500 / 2000 * 100 = 75. A simulated device always shows 100. Offline, it
        /// blanks the indicators. If the calculation throws, it logs and disconnects a real device.
        /// </summary>
        public void RefreshUi(bool online)
        {
            try
            {
                if (online)
                {
                    int memory;
                    if (TextConst.IsRealDevice)
                    {
                        var used = _property.FDiskfreeTotalSize - _property.FDiskfreeFreeSize;
                        // Multiplying by 1.0f makes the division floating-point before rounding to
                        // a whole percent.
                        memory = (int)Math.Round(used*1.0f/_property.FDiskfreeTotalSize*100);
                    }
                    else
                    {
                        memory = 100;
                    }

                    Dispatcher.BeginInvoke(new Action(()=>
                                                      {
                                                          try
                                                          {
                                                              PbProcess.Value = memory;
                                                              lbProgressbar.Text = memory.ToString();
                                                              lbProgressbarP.Visibility = Visibility.Visible;
                                                              DeviceImage.Source = new BitmapImage(new Uri(Path.Combine(TextConst.folderServer, TextConst.Icon)));
                                                          }
                                                          catch (Exception ex)
                                                          {
                                                              FunctionCommons.LogError(ex);
                                                          }
                                                      }));
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                                                      {
                                                          ImageLoading.Source = NoneImage;
                                                          lbProgressbar.Text = "";
                                                          lbProgressbarP.Visibility = Visibility.Collapsed;
                                                          PbProcess.Value = 0;
                                                          DeviceImage.Source = NoneImage;
                                                      }));
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog("RefreshUI" + ex, LogLevels.Error);
                FunctionCommons.LogException(ex);
                if (TextConst.IsRealDevice)
                {
                    _interactSys.DisconnectDevice();
                }
            }
        }

        /// <summary>
        /// Starts a new one-second, endlessly repeating 360-to-0 rotation about the image centre on
        /// every call, then sets the icon. When NoneImage is passed, the rotation keeps running but
        /// shows nothing.
        /// </summary>
        public void Synchronizing(BitmapImage icon)
        {
            try
            {
                var animation = new DoubleAnimation(360, 0, new Duration(TimeSpan.FromSeconds(1)));
                var rt = new RotateTransform();
                ImageLoading.RenderTransform = rt;
                ImageLoading.RenderTransformOrigin = new Point(0.5, 0.5);
                animation.RepeatBehavior = RepeatBehavior.Forever;
                rt.BeginAnimation(RotateTransform.AngleProperty, animation);
                ImageLoading.Source = icon;
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog("Synchronizing" + ex, LogLevels.Error);
            }
        }

        /// <summary>
        /// Swaps between the connected and disconnected server icons and writes the state back to
        /// TextConst.IsConnectedServer.
        /// </summary>
        public void RefreshIconServer(bool isConnected)
        {
            try
            {
                string srcPath;
                srcPath = isConnected ? @"Resource\connect-zoom.png" : @"Resource\disconnect-icon.png";
                Image_Zoomserver.Source = LoadBitmapFromResource(srcPath);
                TextConst.IsConnectedServer = isConnected;
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog("RefreshIconServer " + ex, LogLevels.Error);
            }
        }

       /// <summary>
       /// Builds a pack URI into this assembly's own resources, so filename is a path inside the
       /// compiled resources, not on disk.
       /// </summary>
       public static BitmapImage LoadBitmapFromResource(string filename)
        {
            return new BitmapImage(new Uri("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/" + filename, UriKind.Absolute));
        }

        /// <summary>
        /// Must run on the UI thread because it closes windows and touches both panels. A real
        /// device is disconnected through _interactSys; a simulated one just flips IsConnected. The
        /// UI is cleared and dialogs are closed before the panels eject and the working folders are
        /// emptied. The effect list then reloads with the current connection state.
        /// </summary>
        private void Disconnect()
        {
            TextConst.FirstConnect = true;
            if (TextConst.IsRealDevice)
            {
                _interactSys.DisconnectDevice();
            }
            else
            {
                _property.IsConnected = false;
            }
            RefreshUi(false);
            CloseAllDialog();
            EffectPanel.Eject();
            _interactSys.EmptyFile(TextConst.FolderPatchEffect);
            _interactSys.EmptyFile(TextConst.folderPatchDump);
            if (PatchPanel != null)
            {
                PatchPanel.Eject();
            }
            EffectPanel.LoadEffectToServer(_property.IsConnected);
            TextConst.FirstConnect = true;
        }

        /// <summary>
        /// Runs on the UI thread from Window_Loaded. It shows the update dialog only when notices
        /// are enabled and the version check reports true. A failure is logged and disconnects a
        /// real device.
        /// </summary>
        private void CheckUpdatePc()
        {
            try
            {
                if (appSettings.Settings.NotifyVersionUpPCAPP &&
                    _interactSys.CheckAppVersion())
                {
                    string message = "";
                    message = string.Format(dict["StringVersionUpPcapp"].ToString(),
                                               _interactSys.GetDeviceName());
                    var dialogupdate = new DialogUpdate();
                    dialogupdate.SetText(message);
                    dialogupdate.Owner = this;
                    dialogupdate.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
                if (TextConst.IsRealDevice)
                {
                    _interactSys.DisconnectDevice();
                }
            }
        }

        /// <summary>
        /// Called from the Listening thread. The version check runs there, and only the dialog is
        /// marshalled, at idle priority.
        /// </summary>
        public void CheckUpdateDevice()
        {
            try
            {
                if (appSettings.Settings.NotifyVersionUpDevice &&
                    _interactSys.CheckDeviceVersion(_property.ComDeviceIDFull))
                {
                    string lbcontent = "";
                    lbcontent = string.Format(dict["StringVersionUpDevice"].ToString(),
                                              _interactSys.GetDeviceName());
                    this.Dispatcher.BeginInvoke((Action) delegate()
                                                             {
                                                                 var dialogupdate = new DialogUpdate();
                                                                 dialogupdate.SetText(lbcontent);
                                                                 dialogupdate.Owner = this;
                                                                 dialogupdate.ShowDialog();
                                                             },
                                                DispatcherPriority.ApplicationIdle, null);
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
                if (TextConst.IsRealDevice)
                {
                    _interactSys.DisconnectDevice();
                }
            }
        }

        /// <summary>
        /// Returns early when no effects changed. Otherwise, on the UI thread, it writes one line
        /// per effect from the device's name and version and the version in _effecter's pool. It
        /// then shows the dialog modally and reloads the effect grid after it closes.
        /// </summary>
        private void GetListUpdateEffect()
        {
            try
            {
                var listEffect = _interactSys.CheckUpdateEffect();
                if (listEffect.Count == 0)
                {
                    return;
                }

                var effectName = new StringBuilder();
                Dispatcher.BeginInvoke(new Action(() =>
                                                  {
                                                      var propertyEffect = new PropertyEffect();
                                                      foreach (EffectRows effectRows in listEffect)
                                                      {
                                                          effectName.Append(string.Format(dict["ChangeEffectItem"].ToString(), effectRows.EffectName, effectRows.version, _effecter.GetAnEffectPool(effectRows.id).version));
                                                      }
                                                      propertyEffect.SetLabel("Guitar Lab");
                                                      propertyEffect.SetLabel1(String.Format(
                                                            string.Format(dict["ChangeEffect"].ToString(), listEffect.Count)));
                                                      propertyEffect.SetLabel4(effectName.ToString());
                                                      propertyEffect.Owner = this;
                                                      propertyEffect.ShowDialog();
                                                      EffectPanel.LoadToDataGrid();
                                                  }));
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
                if (TextConst.IsRealDevice)
                {
                    _interactSys.DisconnectDevice();
                }
            }
        }

        /// <summary>
        /// Delegates to FunctionCommons; the constructor calls it and ignores the returned value.
        /// </summary>
        public string CheckLanguagesSystem()
        {
            return FunctionCommons.CheckLanguagesSystem();
        }

        /// <summary>
        /// The context menu appears only on the patch screen. Its undo item uses the same three
        /// conditions as the Ctrl+Z path.
        /// </summary>
        private void ContextMenuOpeningUndo(object sender, ContextMenuEventArgs e)
        {
            if (_screen == 0)
            {
                PatchContextMenu.Visibility = Visibility.Visible;
                PatchContextMenu.IsOpen = true;
                Dg_UndoMenu.IsEnabled = !_undoRedo.IsStackUndoEmpty() && !PatchPanel.NoUndo && !PatchPanel.IsTextChange;                            
            }
            else
            {
                PatchContextMenu.Visibility = Visibility.Hidden;
                PatchContextMenu.IsOpen = false;
            }
        }

        /// <summary>
        /// Rechecks the undo conditions, undoes once, then re-evaluates both undo menu items so
        /// they turn off when the stack empties. A failure logs and disconnects the device.
        /// </summary>
        private void UndoClick(object sender, RoutedEventArgs e)
        {
            if (!_undoRedo.IsStackUndoEmpty() && !PatchPanel.NoUndo && !PatchPanel.IsTextChange)
            {
                try
                {
                    PatchPanel.Undo();
                    Dg_UndoMenu.IsEnabled = !_undoRedo.IsStackUndoEmpty() && !PatchPanel.NoUndo && !PatchPanel.IsTextChange;
                    UndoMenu.IsEnabled = !_undoRedo.IsStackUndoEmpty() && !PatchPanel.NoUndo && !PatchPanel.IsTextChange;
                }
                catch (Exception ex)
                {
                    LogProvider.Instance.WriteLog(ex, LogLevels.Error);
                    _interactSys.DisconnectDevice();
                }
            }
        }

        /// <summary>
        /// Closes every window except this main window and MessageDialog instances, so messages
        /// stay visible across a disconnect.
        /// </summary>
        private void CloseAllDialog()
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (!(window is MainWindow) && window is Window && !(window is MessageDialog))
                {
                    window.Close();
                }
            }
        }

        private void ExitApp(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Undo is offered only on the patch screen; on the effect screen the item is always
        /// disabled.
        /// </summary>
        private void ControlItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (_screen == 0)
            {
                UndoMenu.IsEnabled = !_undoRedo.IsStackUndoEmpty() && !PatchPanel.NoUndo && !PatchPanel.IsTextChange;
            }
            else
            {
                UndoMenu.IsEnabled = false; 
            }
        }

        private void DeviceInformation_Click(object sender, RoutedEventArgs e)
        {
            DisplayDeviceInformation();
        }

        /// <summary>
        /// Passes the localized history address to explorer.exe; failures are only logged.
        /// </summary>
        private void EffectHistoryMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ps = new System.Diagnostics.ProcessStartInfo("explorer.exe", dict["UpdateHistoryUrl"].ToString());
                System.Diagnostics.Process.Start(ps);
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }
        /// <summary>
        /// Device information is enabled only while connected, matching the early return in
        /// DisplayDeviceInformation.
        /// </summary>
        private void HelpItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            DeviceInformation.IsEnabled = _property.IsConnected;
        }

        private void LicenseInformation_Click(object sender, RoutedEventArgs e)
        {
            DisplayLicenseInformation();
        }

        /// <summary>
        /// Shows the license dialog modally, owned by this window.
        /// </summary>
        private void DisplayLicenseInformation()
        {
             new LicenseDialog() {Owner = this}.ShowDialog();
        }
    }
}
