/*
 * One editable row on the write data screen. It shows the item's description and a default value,
 * and it cuts typed text down to the item's length. On Write it converts the text to bytes and
 * sends them to the ECM, through WriteCalibrationId for the IDCalibrationID tag and WriteIDValue
 * for every other tag. Success restarts the write screen; failure shows an error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

using Diagnostic_Tool.Properties;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for WriteDataListViewItem.xaml
    /// </summary>
    public partial class WriteDataListViewItem : UserControl
    {
        private int _id;
        private String _nametag;
        /// <summary>
        /// Maximum text length. txtValue_Changed uses it to cut the text, and the constructor uses
        /// it to choose the box size.
        /// </summary>
        private int _length;

        public WriteDataListViewItem(int id, String nametag, int length, String defaultvalue)
        {
            // Runs first because lblName and txtValue are used below and exist only after it.
            InitializeComponent();
            _id = id;
            _nametag = nametag;
            _length = length;
            lblName.Content = App.Instance.DataLayerObj.GetDescriptionByTagName(nametag, nametag);
            // Example: a length of 32 gives a 500 by 100 box, while 20 or less keeps the size set
            // in markup.
            if (length > 20)
            {
                txtValue.Width = 500;
                txtValue.Height = 100;
            }
            txtValue.Text = defaultvalue;
        }

        public int Id
        { get { return _id; } }

        public String NameTag
        { get { return _nametag; } }

        /// <summary>
        /// Write button event handler
        /// </summary>
        /// <param name="sender">object that created the event</param>
        /// <param name="e">event arguments</param>
        private void btnWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            { 
                // A conversion failure lands in the catch below and shows the exception message
                // with the tag name.
                byte[] write_buffer = ExtensionMethods.StringToByteArray(txtValue.Text.ToString());

                // The IDCalibrationID tag alone goes through WriteCalibrationId; every other tag
                // uses WriteIDValue with its name tag.
                if (_nametag.Equals("IDCalibrationID"))
                {
                    if (App.Instance.Vehicle.ECM.WriteCalibrationId(write_buffer) == false)
                    {
                        MessageBox.Show(
                            Properties.Resources.CouldNotWrite + " '" + _nametag + "'", Properties.Resources.Error,
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        // On success the write screen is started again. On failure the typed text
                        // stays in the box.
                        App.Instance.ScreenManager.Write_Data_Screen.StartScreen();
                    }

                }
                else if (App.Instance.Vehicle.ECM.WriteIDValue(_nametag, write_buffer) == false)
                {

                    MessageBox.Show(
                        Properties.Resources.CouldNotWrite + " '" + _nametag + "'", Properties.Resources.Error,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    App.Instance.ScreenManager.Write_Data_Screen.StartScreen();
                }


            }
            catch (Exception exp)
            {
                String msg = Properties.Resources.CouldNotWrite +
                      " '" + _nametag + " '" + exp.Message;
                App.Log.DebugException("Error writing " + _nametag, exp);
                MessageBox.Show(msg, Properties.Resources.Error);
            }
        }

        /// <summary>
        /// Value textbox changed
        /// </summary>
        /// <param name="sender">object that created the event</param>
        /// <param name="e">event arguments</param>
        private void txtValue_Changed(object sender, RoutedEventArgs e)
        {
            // Example: with _length 4, "12345" becomes "1234". That result is at the limit, so a
            // repeat call leaves it unchanged.
            if (txtValue.Text.Length > _length)
            {
                txtValue.Text = txtValue.Text.ToString().Substring(0, _length);
            }
        }
    }
}
