using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for MIL_Test_Screen.xaml. Only the ScreenManager names this screen; nothing opens it.
    /// </summary>
    public partial class MIL_Test_Screen : Base_Screen
    {
        public MIL_Test_Screen()
        {
            InitializeComponent();
        }
    }
}
