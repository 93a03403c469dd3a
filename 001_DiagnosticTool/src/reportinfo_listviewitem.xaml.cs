/*
 * A label and text-box row whose label text is looked up in the resources by the name tag. The
 * text is cut to a maximum length whenever it changes.
 */
using System.Windows;
using System.Windows.Controls;
using Diagnostic_Tool.Properties;

namespace Diagnostic_Tool
{
	/// <summary>
	/// Interaction logic for reportinfo_listviewitem.xaml
	/// </summary>
	public partial class ReportInfoListViewItem : System.Windows.Controls.UserControl
	{
		private string nametag_;
		private int length_;

		public ReportInfoListViewItem(string nametag, int length)
		{
			this.InitializeComponent();

			nametag_ = nametag;
			length_ = length;

			labelName.Content = Properties.Resources.ResourceManager.GetString(nametag);
            // Lengths over 100 get a larger box, 500 by 100.
            if (length > 100)
            {
				valueName.Width = 500;
				valueName.Height = 100;
			}
			valueName.Text = "";

		}

		public string NameTag
		{
			get { return nametag_; }
		}

		private void txtValue_Changed(object sender, RoutedEventArgs e)
		{
			if (valueName.Text.Length > length_)
            {
				// Keeps the first length_ characters, so with length 10, twelve typed characters
				// leave the first ten.
				valueName.Text = valueName.Text.ToString().Substring(0, length_);
            }
		}
	}
}
