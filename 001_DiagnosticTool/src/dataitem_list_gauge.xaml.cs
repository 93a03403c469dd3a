/*
 * Holds the numeric id, name tag and default unit given at construction and exposes them
 * read-only.
 */
using System.Windows;
using System.Windows.Controls;

namespace Diagnostic_Tool
{
	/// <summary>
	/// Interaction logic for dataitem_list_gauge.xaml
	/// </summary>
	public partial class DataItemGauge : System.Windows.Controls.UserControl
	{
		private int id_;
		private string nametag_;
		private string defaultunit_;

		/// <summary>
		/// The XAML is loaded first, then the three values are stored; nothing in this class
		/// changes them afterwards.
		/// </summary>
		public DataItemGauge(int id, string nametag, string defaultunit)
		{
			this.InitializeComponent();
			id_ = id;
			nametag_ = nametag;
			defaultunit_ = defaultunit;
		}

		public int Id
		{
			get { return id_; }
		}

		public string NameTag
		{
			get { return nametag_; }
		}

		public string DefaultUnit
		{
			get { return defaultunit_; }
		}
	}
}
