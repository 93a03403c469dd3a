/*
 * Lets the user read or write one ECU identification value, chosen by TagName, through the
 * vehicle's ECM. Read puts ReadIDValue's result into the text box. Write converts the trimmed text
 * to bytes and sends it. A CAL_ID tag goes through WriteCalibrationId and restarts the read-data
 * screen on success. Every other tag goes through WriteIDValue. A false result or an exception is
 * shown in an error box, and exceptions are also logged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PRIVIVANDevice;
using PRIVIVANTool;
using PRIVIVANData;
using Diagnostic_Tool.Properties;
using System;
namespace Diagnostic_Tool
{
	/// <summary>
	/// Interaction logic for ecu_id_writable_item.xaml
	/// </summary>
	public partial class ECUIDWritableItem : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// TagName must be set before either button is used; the ECM calls take it as the key of
		/// the value.
		/// </summary>
		string tagname_;

		public ECUIDWritableItem()
		{
			this.InitializeComponent();
		}

		public string ItemName
		{
			get { return labelName.Content.ToString(); }
			set { labelName.Content = value; }
		}

		public string ItemValue
		{
			get	{ return valueName.Text; }
			set	{ valueName.Text = value; }
		}

		public string TagName
		{
			get { return tagname_; }
			set { tagname_ = value; }
		}	//	public string TagName

		private void btnWrite_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Surrounding whitespace is removed before conversion, so it never reaches the
				// ECM.
				byte[] b = valueName.Text.ToString().Trim().StringToByteArray();
				if (tagname_.Equals("CAL_ID"))
				{
					if (!App.Instance.Vehicle.ECM.WriteCalibrationId(b))
						System.Windows.MessageBox.Show(Properties.Resources.CouldNotWrite + " '" + tagname_ + "'", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Stop);
					else
						App.Instance.ScreenManager.Read_Data_Screen.StartScreen();
				}
				else if (!App.Instance.Vehicle.ECM.WriteIDValue(tagname_, b))
					System.Windows.MessageBox.Show(Properties.Resources.CouldNotWrite + " '" + tagname_ + "'", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Stop);
				else
					App.Log.Debug("Successfully wrote ECU ID");

			}
			catch (Exception ex)
			{
				string resultString = Properties.Resources.CouldNotWrite + " '" + tagname_ + " '" + ex.Message;
				App.Log.DebugException("Error writing ECU ID " + tagname_, ex);
				System.Windows.MessageBox.Show(resultString, Properties.Resources.Error);
			}
		}

		private void btnRead_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				valueName.Text = App.Instance.Vehicle.ECM.ReadIDValue(tagname_);
			}
			catch (Exception ex)
			{
				string resultString = Properties.Resources.CouldNotRead + " '" + tagname_ + " '" + ex.Message;
				App.Log.DebugException("Error writing ECU ID " + tagname_, ex);
				System.Windows.MessageBox.Show(resultString, Properties.Resources.Error);
			}
		}

		/// <summary>
		/// Always reports the bound command as unavailable and marks the query handled, so that
		/// command cannot run from this control.
		/// </summary>
		private void CommandBinding_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = false;
			e.Handled = true;
		}
	}
}
