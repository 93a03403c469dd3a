using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for TroubleCode_Node_Screen.xaml. ChartProcedure.StartScreenWithNodeID shows it for a chart node of its type; it has only the Back control, which leads to the menu as from the other steps.
    /// </summary>
    public partial class TroubleCode_Node_Screen : Base_Screen
    {
        public TroubleCode_Node_Screen()
        {
            InitializeComponent();
        }
    }
}
