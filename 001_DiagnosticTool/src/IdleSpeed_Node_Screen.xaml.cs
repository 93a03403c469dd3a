using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for IdleSpeed_Node_Screen.xaml. Only the ScreenManager names this screen; nothing opens it yet.
    /// </summary>
    public partial class IdleSpeed_Node_Screen : Base_Screen
    {
        public IdleSpeed_Node_Screen()
        {
            InitializeComponent();
        }
    }
}
