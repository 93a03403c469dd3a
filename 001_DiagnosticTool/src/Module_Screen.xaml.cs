using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Module_Screen.xaml. Only the ScreenManager names this screen; nothing opens it yet.
    /// </summary>
    public partial class Module_Screen : Base_Screen
    {
        public Module_Screen()
        {
            InitializeComponent();
        }
    }
}
