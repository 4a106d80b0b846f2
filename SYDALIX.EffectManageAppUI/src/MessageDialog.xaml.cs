/*
 * Modal message box built on the localized base window. The static Show overloads build the dialog
 * with a message, an optional title and a close-on-connect flag. They attach an owner and block in
 * ShowDialog until the OK button or the image control closes it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary> 
    /// Interaction logic for MessageDialog.xaml 
    /// </summary> 
    public partial class MessageDialog : CommonWindow
    {
        public MessageDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Message and the flag are assigned before InitializeComponent, so they already hold their
        /// values when the markup is loaded. The parameterless constructor leaves Message null and
        /// the flag false.
        /// </summary>
        public MessageDialog(string message, bool closeOnConnect = false)
        {
            Message = message;
            this.closeOnConnect = closeOnConnect;
            InitializeComponent();
        }

        public MessageDialog(string message, string title, bool closeOnConnect = false)
        {
            Title = title;
            Message = message;
            this.closeOnConnect = closeOnConnect;
            InitializeComponent();
        }

        public string Message { get; set; }

        public bool CloseOnConnect
        {
            get { return closeOnConnect; }
        }

        public static bool? Show(string message, Window owner, bool closeOnConnect = false)
        {
            var messageBox = new MessageDialog(message, closeOnConnect) { Owner = owner };

            // Nothing here sets DialogResult, so a dialog closed by these handlers returns false.
            return messageBox.ShowDialog();
        }

        public static bool? Show(string message, bool closeOnConnect = false)
        {
            // The owner is the one active application window. With none active it is null and the
            // dialog opens unowned, and SingleOrDefault throws if more than one window reports
            // itself active.
            var messageBox = new MessageDialog(message, closeOnConnect)
            {
                Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive)
            };

            return messageBox.ShowDialog();
        }

        public static bool? Show(string message, string title, bool closeOnConnect = false)
        {
            var messageBox = new MessageDialog(message, title, closeOnConnect)
            {
                Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive)
            };

            return messageBox.ShowDialog();
        }

        private readonly bool closeOnConnect;

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var senderElement = sender as UIElement;
            if (senderElement != null)
                senderElement.CaptureMouse();
        }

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
