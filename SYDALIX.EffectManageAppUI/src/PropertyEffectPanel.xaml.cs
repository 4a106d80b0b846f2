/*
 * Code-behind for a detail window whose labels and text field are filled by callers through setter
 * methods, and which closes from its button or through a press-and-release on its exit element.
 * The exit element captures the mouse on press. On left-button release the window closes only if
 * that capture is still held, so a release without a matching press on the element leaves the
 * window open.
 */
using System.Windows;
using System.Windows.Input;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for PropertyEffectPanel.xaml
    /// </summary>
    public partial class PropertyEffectPanel : CommonWindow
    {
        public PropertyEffectPanel()
        {
            InitializeComponent();
        }

        public void SetLabel(string name)
        {
            label.Content = name;
        }

        public void SetLabel1(string name)
        {
            label1.Content = name;
        }

        /// <summary>
        /// SetLabel6 and SetLabel7 write to the controls named Effectname and catalogy, not to
        /// numbered labels.
        /// </summary>
        public void SetLabel6(string name)
        {
            Effectname.Content = name;
        }

        public void SetLabel7(string name)
        {
            catalogy.Content = name;
        }

        public void SetLabel4(string name)
        {
            // Writes Text rather than Content, so label4 is a text control unlike the
            // Content-based ones.
            label4.Text = name;
        }

        public void SetLabel3(string name)
        {
            label3.Content = name;
        }

        public void SetLabel5(string name)
        {
            label5.Content = name;
        }

        private void btProperty(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ExitButton_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            UIElement el = sender as UIElement;
            if (el != null)
            {
                // Capture keeps mouse events routed to this element even after the pointer leaves
                // it, so the release handler below still runs.
                el.CaptureMouse();
            }
        }

        private void WindowCloseOnEsc_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void ExitButton_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UIElement el = sender as UIElement;
            if (el == null)
                return;
            // Closing requires the capture taken by this element's own press; capture is then
            // released whenever the sender is a UIElement.
            if (el.IsMouseCaptured) 
                Close();
            el.ReleaseMouseCapture();
        }
    }
}
