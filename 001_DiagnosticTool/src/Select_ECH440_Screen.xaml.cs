//
// Screen shown for vehicle id 29, whose variants share one engine model.
//

using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Select_ECH440_Screen.xaml
    /// </summary>
    public partial class Select_ECH440_Screen : Base_Screen
    {
        public Select_ECH440_Screen()
        {
            InitializeComponent();
        }

        public override void StartScreen()
        {
            App.Log.Debug("Select_ECH440_Screen.StartScreen");

            // No vehicle is built before this screen, so back returns to the engine selection.
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Engine_Selection_Screen;
        }
    }
}
