using System.Windows.Controls;

namespace Diagnostic_Tool
{
    /// <summary>
    /// A read-only ECU identification row (the non-writable twin of ECUIDWritableItem).
    /// </summary>
    public partial class ECUIDItem : UserControl
    {
        public ECUIDItem()
        {
            InitializeComponent();
        }

        public string ItemName
        {
            get { return txtItemName.Text; }
            set { txtItemName.Text = value; }
        }

        public string ItemValue
        {
            get { return txtItemValue.Text; }
            set { txtItemValue.Text = value; }
        }

        public string TagName { get; set; }
    }
}
