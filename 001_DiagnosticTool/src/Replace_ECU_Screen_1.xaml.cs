using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Replace_ECU_Screen_1.xaml. Only the ScreenManager names this screen; nothing opens it.
    /// </summary>
    public partial class Replace_ECU_Screen_1 : Base_Screen
    {
        public Replace_ECU_Screen_1()
        {
            InitializeComponent();
        }
    }
}
