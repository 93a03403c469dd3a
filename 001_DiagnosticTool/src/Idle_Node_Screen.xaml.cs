using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Idle_Node_Screen.xaml. Only the ScreenManager names this screen; nothing opens it yet.
    /// </summary>
    public partial class Idle_Node_Screen : Base_Screen
    {
        public Idle_Node_Screen()
        {
            InitializeComponent();
        }
    }
}
