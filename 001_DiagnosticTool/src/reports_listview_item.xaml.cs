/*
 * A report entry that shows a description looked up by its file name, passing the name as both
 * arguments. After a Yes/No confirmation, it deletes that report file.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Diagnostic_Tool.Properties;
using System;

namespace Diagnostic_Tool
{
	/// <summary>
	/// Interaction logic for reports_listview_item.xaml
	/// </summary>
	public partial class ReportsListViewItem : System.Windows.Controls.UserControl
	{
		string filename_;

		public ReportsListViewItem(string name)
		{
			this.InitializeComponent();

			filename_ = name;
			string s = App.Instance.DataLayerObj.GetDescriptionByTagName(name, name);
			lblReport.Content = s;
			btnDelete.Visibility = Visibility.Visible;
		}

		public string Filename
		{
			get { return filename_; }
		}

		private void btnDelete_Click(object sender, RoutedEventArgs e)
		{
			if (System.Windows.MessageBox.Show(Properties.Resources.AreYouSureDeleteReport, filename_, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
				return;
			try
			{
				// First tries the full path from the reports screen. If that delete throws, it
				// retries with the bare file name. A failure there, or in resolving the path, is
				// logged and shown.
				string path = App.Instance.ScreenManager.Reports_Screen.FullPathToReportNamed(filename_);
				try
				{
					File.Delete(path);
				}
				catch
				{
					App.Log.Debug("Couldn't delete " + path + ", trying " + filename_);
					File.Delete(filename_);
				}
			}
			catch (Exception ex)
			{
				App.Log.DebugException("Error deleting report " + filename_, ex);
				System.Windows.MessageBox.Show(Properties.Resources.ErrorDeletingDataSet, Properties.Resources.AppTitle);
			}
			// Runs after every confirmed attempt, whether the delete succeeded or failed.
			App.Instance.ScreenManager.Reports_Screen.StartScreen();
		}
	}
}
