/*
 * Simple modal notice window: the caller sets the message with SetText before showing it, and both
 * the OK button and the exit control close the window without setting a result.
 */
using System.Windows;
using System.Windows.Input;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for DialogDelete.xaml
    /// </summary>
    public partial class DialogDelete : CommonWindow
    {
        public DialogDelete()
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
    }
}
