using System.Windows;
using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Test_Selection_Screen.xaml: lists the vehicle's output tests and opens
    /// the chosen one on the run-test screen.
    /// </summary>
    public partial class Test_Selection_Screen : Base_Screen
    {
        public Test_Selection_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One button per output test of the vehicle that the access level may run.
        /// </summary>
        public override void StartScreen()
        {
            App.Log.Debug("Test_Selection_Screen.StartScreen");
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            VehicleSelected.Description = App.Instance.Vehicle.Description;
            ScreenTitle.Description = Properties.Resources.Tests;

            TestPanel.Children.Clear();
            // Rows: [0] fail description, [1] description, [2] test id, [3] name, [4] fail tag
            foreach (object[] test in App.Instance.DataLayerObj.GetTests(App.Instance.Vehicle.VehicleId, App.Instance.AccessLevel))
            {
                string name = (string)test[3];
                string description = (string)test[1];
                int id = (int)test[2];
                TestButton testButton = new TestButton();
                testButton.Button_1.Content = name;
                testButton.Button_1.Click += (sender, e) => OpenTest(name, description, id);
                TestPanel.Children.Add(testButton);
            }
        }

        private void OpenTest(string name, string description, int id)
        {
            App.Instance.ScreenManager.ScreenChanged();
            ((MainWindow)Application.Current.MainWindow).MainContentPresenter.Content = App.Instance.ScreenManager.Run_Test_Screen;
            App.Instance.ScreenManager.Run_Test_Screen.StartScreen();
            App.Instance.ScreenManager.Run_Test_Screen.LoadTest(name, description, id);
        }
    }
}
