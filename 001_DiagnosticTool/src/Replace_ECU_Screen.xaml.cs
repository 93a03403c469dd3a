using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Replace_ECU_Screen.xaml. The engine identity typed here is sent by
    /// CheckForECUUpdate when it runs the "CREATE" procedure.
    /// </summary>
    public partial class Replace_ECU_Screen : Base_Screen
    {
        public Replace_ECU_Screen()
        {
            InitializeComponent();
        }

        public string EngineModelNumber
        {
            get { return txtEngineModelNumber.Text.Trim(); }
        }

        public string EngineSpecNumber
        {
            get { return txtEngineSpecNumber.Text.Trim(); }
        }

        public string EngineSerialNumber
        {
            get { return txtEngineSerialNumber.Text.Trim(); }
        }

        public string VehicleIdentificationNumber
        {
            get { return txtVehicleIdentificationNumber.Text.Trim(); }
        }
    }
}
