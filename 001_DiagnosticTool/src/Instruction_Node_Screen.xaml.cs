using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Diagnostic_Tool.Procedures;
using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Instruction_Node_Screen.xaml: an instruction step of a chart shows its text and
    /// picture, and Next leads on to the node its decision names.
    /// </summary>
    public partial class Instruction_Node_Screen : Base_Screen
    {
        private ChartProcedure _chrt;

        private int _nodeid;

        public Instruction_Node_Screen()
        {
            InitializeComponent();
        }

        public void StartScreen(ChartProcedure chrt, int nodeid)
        {
            App.Log.Debug("Instruction_Node_Screen.StartScreen " + nodeid);
            // Back from a step goes to the menu, as from a question step.
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            _chrt = chrt;
            _nodeid = nodeid;
            QuestionRecord qr = chrt.getQuestionRecordForNodeID(nodeid);
            VehicleTitle.Description = App.Instance.Vehicle.Description;
            txtChartName.Content = chrt.Chartname;
            txtInstruction.Text = qr.QText;
            imgPicture.Source = Picture(qr);
        }

        /// <summary>The node's picture, at the master setting Strings.q_node_14 followed by its Graphic; null when it has none.</summary>
        internal static BitmapImage Picture(QuestionRecord qr)
        {
            return qr.Graphic.Length > 0 ? new BitmapImage(new System.Uri(SettingsStore.GetMasterSettings()[Strings.q_node_14] + qr.Graphic)) : null;
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            DecisionRecord dr = _chrt.getDecisionRecordsForNodeID(_nodeid).FirstOrDefault();
            if (dr == null)
            {
                MessageBox.Show("Unable to find the next step for this Instruction");
                return;
            }
            _chrt.StartScreenWithNodeID(dr.Node, "INSTRUCTION", _nodeid);
        }
    }
}
