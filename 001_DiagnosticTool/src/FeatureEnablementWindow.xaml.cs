/*
 * Takes a code typed by the user and decrypts it with an Encryptor set to AES and 256-bit keys.
 * The plain text goes to FeatureLock.CreateNew with the path features.dat in the user data folder.
 * Only a lock that reports Enabled replaces App.Instance.FeatureLock; otherwise the current lock
 * stays and a message is shown in the window. The window is never closed: Window_Closing cancels
 * every close, and success or the Close button only hide it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Enter an enablement code to unlock extended features. The code is the feature list
    /// encrypted with the product's key; it is decrypted with that key and saved as the feature
    /// lock file. The window is reused, so closing only hides it.
    /// </summary>
    public partial class FeatureEnablementWindow : Window
    {
        public FeatureEnablementWindow()
        {
            InitializeComponent();
            Title = Diagnostic_Tool.Properties.Resources.FeatureEnablement;
            txtPrompt.Text = Diagnostic_Tool.Properties.Resources.EnterYourEnablementCode;
        }

        private void btnEnable_Click(object sender, RoutedEventArgs e)
        {
            // Surrounding spaces are dropped; an empty code stops here with a prompt and no
            // decryption is tried.
            string code = txtCode.Text.Trim();
            if (code.Length == 0)
            {
                txtMessage.Text = Diagnostic_Tool.Properties.Resources.MustEnterEnablementCode;
                return;
            }
            // Any exception from the decryption or from FeatureLock.CreateNew lands in the catch
            // below, which shows an error text and leaves App.Instance.FeatureLock untouched.
            try
            {
                string featureData;
                using (A.cbd03400764dad31fda6ee12a575b6edc keySource = A.cbd03400764dad31fda6ee12a575b6edc.cd954a16bf66c4237375f1863ab9a40db(
                        Diagnostic_Tool.Properties.Resources.img,
                        A.cbd03400764dad31fda6ee12a575b6edc.c5c8461aefdac3adce84e4e90c72d0c27.c87f7be47d2c4c78935d366bf416c94c7))
                using (Encryptor cry = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256,
                        System.Text.Encoding.ASCII.GetString(keySource.c04a143837a8238aa1b2aed8202ff24e1(A.cbd03400764dad31fda6ee12a575b6edc.c7fbbd8ba8f91dcfddeb59a3cbaaad360.c4acfb1a840e839ea5d558fbf7f98c913)),
                        keySource.c04a143837a8238aa1b2aed8202ff24e1(A.cbd03400764dad31fda6ee12a575b6edc.c7fbbd8ba8f91dcfddeb59a3cbaaad360.c6c56644b05d7fc883a82b437bc952363)))
                {
                    featureData = cry.Decrypt(code);
                }
                FeatureLock featureLock = FeatureLock.CreateNew(featureData, Path.Combine(App.Instance.UserDataPath, "features.dat"));
                // A code that decrypts but yields a lock that is not enabled leaves the current
                // features unchanged.
                if (!featureLock.Enabled)
                {
                    txtMessage.Text = Diagnostic_Tool.Properties.Resources.CannotEnableFeatures;
                    return;
                }
                App.Instance.FeatureLock = featureLock;
                App.Log.Debug("Features enabled: " + featureLock.Features.Count);
                // Cleared before hiding, so the reused window shows an empty box and no old
                // message next time.
                txtCode.Text = "";
                txtMessage.Text = "";
                Hide();
            }
            catch (Exception ex)
            {
                App.Log.DebugException("Feature enablement failed", ex);
                txtMessage.Text = Diagnostic_Tool.Properties.Resources.FeatureEnablementError + " " + Diagnostic_Tool.Properties.Resources.CannotEnableFeatures;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// Cancelling the close keeps this instance usable; Hide leaves it ready to be shown again.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // reused on the next Ctrl+Shift+X
            e.Cancel = true;
            Hide();
        }
    }
}
