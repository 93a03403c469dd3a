using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Reflash_Screen.xaml. Only the ScreenManager names this screen; nothing opens it yet.
    /// The hot key Ctrl+Shift+R shows secretHotKeyList while this screen is displayed.
    /// </summary>
    public partial class Reflash_Screen : Base_Screen
    {
        public Reflash_Screen()
        {
            InitializeComponent();
        }
    }
}
