using System.Windows.Controls;

namespace Diagnostic_Tool
{
    /// <summary>
    /// One guided-diagnostics chart in the chart list.
    /// </summary>
    public partial class ChartTypeItem : UserControl
    {
        public ChartTypeItem(string chartId, string pcode)
        {
            InitializeComponent();
            ChartId = chartId;
            PCode = pcode;
        }

        public string ChartId { get; private set; }

        public string PCode { get; private set; }
    }
}
