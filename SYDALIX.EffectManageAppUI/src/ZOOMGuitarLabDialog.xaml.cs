/*
 * Two-button confirmation window: callers set the message and button texts, optionally pick the
 * default button, show it, then read IsConfirm after it closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for DialogComfirm.xaml
    /// </summary>
    public partial class DialogComfirm : CommonWindow
    {
        public bool IsConfirm { get; set; }

        public DialogComfirm()
        {
            InitializeComponent();
        }

        private void TxtYes_Click(object sender, RoutedEventArgs e)
        {
            this.IsConfirm = true;
            this.Close();
        }

        private void TxtNo_Click(object sender, RoutedEventArgs e)
        {
            this.IsConfirm = false;
            this.Close();
        }
        
        public void SetTextYesButton(string name)
        {
            this.TxtYes.Content = name;
        }
        public void SetTextNoButton(string name)
        {
            this.TxtNo.Content = name;
        }
        public void SetLabel(string name)
        {
            this.txtMessage.Text = name;
        }

        private void ExitButton_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Closes without touching IsConfirm, so it keeps its prior value, which is false on a
            // fresh instance.
            this.Close();
        }

        private void WindowCloseOnEsc_KeyDown(object sender, KeyEventArgs e)
        {
        }
        /// <summary>
        /// Makes exactly one button the IsDefault button, which Enter activates; passing true
        /// favours Yes.
        /// </summary>
        public void SetDefault(bool yes)
        {
            TxtYes.IsDefault = yes;
            TxtNo.IsDefault = !yes;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // SetDefault must run before loading for focus to follow it; whenever Yes is not the
            // default, No gets focus.
            if (TxtYes.IsDefault)
            {
                TxtYes.Focus();
            }
            else
            {
                TxtNo.Focus();
            }
        }
    }
}
