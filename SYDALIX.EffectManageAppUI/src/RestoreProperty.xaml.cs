/*
 * Code-behind for a dialog that reports restore progress by filling a format string from its
 * markup with two counts; it closes on a mouse press or the Escape key.
 */
using System.Windows;
using System.Windows.Input;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for RestoreProperty.xaml
    /// </summary>
    public partial class RestoreProperty : CommonWindow
    {
        private int _actual;
        private int _total;
        
        public RestoreProperty(int actual, int total)
        {
            InitializeComponent();
            this._actual = actual;
            this._total = total;
            
            // The markup's RestoreInfo.Text is the format string: placeholder {0} receives actual
            // and {1} receives total, so 3 and 10 fill those two slots.
            RestoreInfo.Text =
                string.Format(RestoreInfo.Text, actual, this._total);
        }

        private void UIElement_OnPreviewMouseDown(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void WindowCloseOnEsc_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Escape closes the window; other keys have no effect.
            if (e.Key == Key.Escape) 
                this.Close();
        }
    }
}
