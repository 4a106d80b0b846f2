/*
 * Code-behind for a small dialog that shows caller-supplied text in three controls and closes when
 * its button is clicked or its exit element is pressed.
 */
using System.Windows;
using System.Windows.Input;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for PropertyEffect.xaml
    /// </summary>
    public partial class PropertyEffect : CommonWindow
    {
        public PropertyEffect()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Writes the label's Content, so any string set here replaces what the markup showed.
        /// </summary>
        public void SetLabel(string name)
        {
            label.Content = name;
        }

        public void SetLabel1(string name)
        {
            label1.Content = name;
        }

        public void SetLabel4(string name)
        {
            // Unlike the other setters this writes Text, not Content, so label4 is a text control
            // rather than a content control.
            label4.Text = name;
        }

        private void btProperty(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closes during the tunnelling preview phase, before the exit element's own mouse handlers
        /// see the press.
        /// </summary>
        private void ExitButton_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void WindowCloseOnEsc_KeyDown(object sender, KeyEventArgs e)
        {
        }
    }
}
