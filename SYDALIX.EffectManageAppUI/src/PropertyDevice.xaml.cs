using System.Windows;
namespace SYDALIX.EffectManageAppUI
{
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for PropertyDevice.xaml
    /// </summary>
    public partial class PropertyDevice : CommonWindow
    {
        /// <summary>
        /// constructor function
        /// </summary>
        public PropertyDevice()
        {
            // The labels are only filled in later, by SetTextName and SetTextVersion after
            // construction.
            InitializeComponent();
        }

        /// <summary>
        /// click button close
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PropertyClick(object sender, RoutedEventArgs e)
        {
           this.Close(); 
        }

        /// <summary>
        /// set real device name to device name text block
        /// </summary>
        /// <param name="name"></param>
        public void SetTextName(string name)
        {
            Device_Name.Content = name;
        }


        /// <summary>
        /// The parameter is the firmware version text.
        /// </summary>
        public void SetTextVersion(string version)
        {
            DeviceVersion.Content = version;
        }


        private void ExitButton_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void WindowCloseOnEsc_KeyDown(object sender, KeyEventArgs e)
        {

        }
    }
}
