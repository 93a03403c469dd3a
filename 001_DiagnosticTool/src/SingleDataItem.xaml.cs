using System.Windows.Controls;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Large display of one live value (name, value, unit).
    /// </summary>
    public partial class SingleDataItem : UserControl
    {
        public SingleDataItem(int id, string name, string defaultUnit)
        {
            InitializeComponent();
            txtName.Text = name;
            txtUnit.Text = defaultUnit;
        }
    }
}
