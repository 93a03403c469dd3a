using Diagnostic_Tool.Procedures;
using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Conclusion_Node_Screen.xaml: the last step of a chart shows its text and picture;
    /// Back leads to the chart list.
    /// </summary>
    public partial class Conclusion_Node_Screen : Base_Screen
    {
        public Conclusion_Node_Screen()
        {
            InitializeComponent();
        }

        public void StartScreen(ChartProcedure chrt, int nodeid)
        {
            App.Log.Debug("Conclusion_Node_Screen.StartScreen " + nodeid);
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.GD_Charts_List_Screen;
            QuestionRecord qr = chrt.getQuestionRecordForNodeID(nodeid);
            VehicleTitle.Description = App.Instance.Vehicle.Description;
            txtChartName.Content = chrt.Chartname;
            txtConclusion.Text = qr.QText;
            imgPicture.Source = Instruction_Node_Screen.Picture(qr);
        }
    }
}
