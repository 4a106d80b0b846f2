/*
 * Shows license text read from a resource embedded in this assembly. The text is loaded once, in
 * the constructor, after InitializeComponent has created the text box.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using SYDALIX.Framework.Common;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for LicenseDialog.xaml
    /// </summary>
    public partial class LicenseDialog : CommonWindow
    {
        public LicenseDialog()
        {
            InitializeComponent();
            SetLicenseToTextBox();
        }

        private void ExitButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void SetLicenseToTextBox()
        {
            // If the resource is absent, GetManifestResourceStream returns null and the
            // StreamReader constructor throws. That error and any read error are only logged,
            // which leaves the text box empty.
            try
            {
                var assm = Assembly.GetExecutingAssembly();
                using (var stream = assm.GetManifestResourceStream("SYDALIX.EffectManageAppUI.Resource.License.txt"))
                {
                    using (var reader = new StreamReader(stream))
                    {
                        var result = reader.ReadToEnd();
                        LicenseTxt.Text = result;
                    }
                }
            } 
            catch (Exception ex)
            {
                FunctionCommons.LogDebug(ex.Message);
            }
        }
    }
}
