/*
 * Notice window like the delete dialog: SetText fills the message, and OK, the exit control or the
 * Escape key close it without setting a result.
 */
using System.Windows;
using System.Windows.Input;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for DialogUpdate.xaml
    /// </summary>
    public partial class DialogUpdate : CommonWindow
    {
        public DialogUpdate()
        {
            InitializeComponent();
        }

        public void SetText(string text)
        {
            tbContent.Text = text;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ExitButton_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Other keys are ignored; only Escape closes the window.
        /// </summary>
        private void WindowCloseOnEsc_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
