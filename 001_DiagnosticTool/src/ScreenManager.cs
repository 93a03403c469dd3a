/*
 * Keeps one instance of each screen, created on first read and reused after that, so anything a
 * screen holds stays there between visits. Navigation works through three pieces of state.
 * Back_Screen names the screen to return to, BackAllowed decides whether GoBack may act, and the
 * main window's content presenter holds whatever is on display. GoBack puts Back_Screen into that
 * presenter, calls ScreenChanged, and then calls StartScreen on it. ScreenChanged calls StopScreen
 * on a fixed subset of the screens that have been created. CurrentScreenType reads the presenter
 * to report which screen is showing.
 */
using Diagnostic_Tool.Screens;
using Diagnostic_Tool.Screens.Base_Screens;
using PRIVIVANToolAPI;
using NLog;
using System.Windows;
using System.Windows.Controls;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Owns the screen instances and the back-navigation state. GoBack reads Back_Screen through
    /// App.Instance.ScreenManager, so the field it uses is the one on the application-wide manager.
    /// </summary>
    public class ScreenManager
    {
        //Screen connections
        private Base_Screen bsBack_Screen;
        /// <summary>
        /// Each of these fields stays null until its property is first read. ScreenChanged relies
        /// on that null to skip screens that were never built, so stopping screens never constructs
        /// one.
        /// </summary>
        private Engine_Selection_Screen m_Engine_Selection_Screen;
        private Menu_Screen m_Menu_Screen;     
        private Trouble_Codes_Screen m_Trouble_Codes_Screen; 
        private TC_Details_Screen m_TC_Details_Screen;
        private TC_FreezeFrame_Screen m_TC_FreezeFrame_Screen;        
        private Data_Archives_Screen m_Data_Archives_Screen;        
        private Data_Sets_Screen m_Data_Sets_Screen;        
        private Data_Item_Display_Screen m_Data_Item_Display_Screen;
        private Data_Item_Gauges_Display_Screen m_Data_Item_Gauges_Display_Screen;
        private Histograms_Data_Item_Display_Screen m_Histograms_Data_Item_Display_Screen;
        private Data_Item_Selection_Screen m_Data_Item_Selection_Screen;
        private Guided_Diagnostics_Screen m_Guided_Diagnostics_Screen;
        private Reflash_Screen m_Reflash_Screen;
        private Replace_ECU_Screen m_Replace_ECU_Screen;
        private Replace_ECU_Screen_1 m_Replace_ECU_Screen_1;
        private Write_Data_Screen m_Write_Data_Screen;
        private Update_ECU_Screen m_Update_ECU_Screen;
        private Test_Selection_Screen m_Test_Selection_Screen;
        private Settings_Screen m_Settings_Screen;
        private Run_Test_Screen m_Run_Test_Screen;
        private MIL_Test_Screen m_MIL_Test_Screen;
        private O2_Heater_Test_Screen m_O2_Heater_Test_Screen;
        private Throttle_Position_Test_Screen m_Throttle_Position_Test_Screen;
        private Compression_Test_Screen m_Compression_Test_Screen;
        private Fuel_Pump_Test_Screen m_Fuel_Pump_Test_Screen;
        private Injector_Test_Screen m_Injector_Test_Screen;
        private Ignition_Test_Screen m_Ignition_Test_Screen;
        private Read_Data_Screen m_Read_Data_Screen;
        private Chart_Screen m_Chart_Screen;
        private Data_Chart_Display_Screen m_Data_Chart_Display_Screen;
        private About_Screen m_About_Screen;
        private Reports_Screen m_Reports_Screen;
        private Report_Info_Entry_Screen m_Report_Info_Entry_Screen;
        private Create_Report_Screen m_Create_Report_Screen;
        private Manual_Screen m_Manual_Screen;
        private GD_Charts_List_Screen m_GD_Charts_List_Screen;
        private TPS_AutoLearn_Screen m_TPS_AutoLearn_Screen;
        private Base_Timing_Mode_Screen m_Base_Timing_Mode_Screen;
        private Set_Ignition_Timing_Test_Screen m_Set_Ignition_Timing_Test_Screen;
        private Deactivate_Cylinders_Test_Screen m_Deactivate_Cylinders_Test_Screen;
        private Set_RPM_Test_Screen m_Set_RPM_Test_Screen;
        private Force_Closed_Open_Loop_Test_Screen m_Force_Closed_Open_Loop_Test_Screen;
        private Adjust_Injector_Time_Test_Screen m_Adjust_Injector_Time_Test_Screen;
        private WriteSK_Screen m_WriteSK_Screen; 
        private Update_Device_Screen m_Update_Device_Screen;
        private Module_Screen m_Module_Screen;
        private Module_Selection_Screen m_Module_Selection_Screen; 
        private Fix_Serial_Screen m_Fix_Serial_Screen;
        private Select_ECH440_Screen m_Select_ECH440_Screen;
        private Reset_ECU_Screen m_Reset_ECU_Screen;

        /// <summary>
        /// These node screens follow the same create-on-first-read rule. None of them appears in
        /// ScreenChanged, so leaving one never calls its StopScreen from here.
        /// </summary>
        private Instruction_Node_Screen m_Instruction_Node_Screen;
        private Conclusion_Node_Screen m_Conclusion_Node_Screen;
        private Question_Node_Screen m_Question_Node_Screen;
        private TroubleCode_Node_Screen m_TroubleCode_Node_Screen;
        private WarmUp_Node_Screen m_WarmUp_Node_Screen;
        private IdleSpeed_Node_Screen m_IdleSpeed_Node_Screen;
        private Idle_Node_Screen m_Idle_Node_Screen;
        /// <summary>
        /// Starts true, so back navigation works until some caller sets BackAllowed to false. It
        /// stays off until a caller sets it back.
        /// </summary>
        private bool m_BackAllowed = true; // general flag to block the back button

        /// <summary>
        /// Full type names of screens, as CurrentScreenType returns them.
        /// </summary>
        public static class ScreenType
        {
            /// <summary>
            /// A comparison with CurrentScreenType matches only when this string equals the
            /// namespace-qualified name that Type.ToString() gives for the displayed object.
            /// Renaming the class or moving it to another namespace changes the string this
            /// constant must hold.
            /// </summary>
            public const string GUIDED_DIAGNOSTICS = "Diagnostic_Tool.Guided_Diagnostics_Screen";
        }

        /// <summary>
        /// The type name for the current screen.
        /// </summary>
        public string CurrentScreenType
        {
            // Casts the application's main window to MainWindow and returns
            // Content.GetType().ToString(). For a class Foo in namespace Bar the result is
            // "Bar.Foo". The cast throws if the main window is of another type, and the call
            // throws when the presenter has no content yet.
            get { return ((MainWindow)Application.Current.MainWindow).MainContentPresenter.Content.GetType().ToString(); }
        }

        /// <summary>
        /// Screen for allowing the user to specify the type and series of engine the tool is being used with.
        /// </summary>
        public Engine_Selection_Screen Engine_Selection_Screen
        {
            // Creates the screen on the first read, stores it, and returns that same object on
            // every later read. Reading this property therefore never gives a fresh screen, and
            // any values the screen kept from its last use are still there.
            get { return m_Engine_Selection_Screen == null ? m_Engine_Selection_Screen = new Engine_Selection_Screen() : m_Engine_Selection_Screen; }
        }

        public Menu_Screen Menu_Screen
        {
            // Same reuse rule: one Menu_Screen exists for the life of this manager.
            get { return m_Menu_Screen == null ? m_Menu_Screen = new Menu_Screen() : m_Menu_Screen; }            
        }

        public Trouble_Codes_Screen Trouble_Codes_Screen
        {
            // This screen is one of those ScreenChanged stops. Once it has been created here,
            // every later screen change calls its StopScreen.
            get { return m_Trouble_Codes_Screen == null ? m_Trouble_Codes_Screen = new Trouble_Codes_Screen() : m_Trouble_Codes_Screen; }
        }

        public TC_Details_Screen TC_Details_Screen
        {
            // Not in ScreenChanged's list, so moving away from it never calls StopScreen on it
            // from here.
            get { return m_TC_Details_Screen == null ? m_TC_Details_Screen = new TC_Details_Screen() : m_TC_Details_Screen; }
        }

        public TC_FreezeFrame_Screen TC_FreezeFrame_Screen
        {
            get { return m_TC_FreezeFrame_Screen == null ? m_TC_FreezeFrame_Screen = new TC_FreezeFrame_Screen() : m_TC_FreezeFrame_Screen; }
        }

        public Data_Archives_Screen Data_Archives_Screen
        {
            // Shares the lazy pattern. No stop is issued for it on screen changes.
            get { return m_Data_Archives_Screen == null ? m_Data_Archives_Screen = new Data_Archives_Screen() : m_Data_Archives_Screen; }
        }

        public Data_Sets_Screen Data_Sets_Screen
        {
            // Same rule as above: created once and never stopped by ScreenChanged.
            get { return m_Data_Sets_Screen == null ? m_Data_Sets_Screen = new Data_Sets_Screen() : m_Data_Sets_Screen; }
        }

        public Data_Item_Display_Screen Data_Item_Display_Screen
        {
            // ScreenChanged stops this display screen on every change once it exists.
            get { return m_Data_Item_Display_Screen == null ? m_Data_Item_Display_Screen = new Data_Item_Display_Screen() : m_Data_Item_Display_Screen; }
        }

        public Data_Item_Gauges_Display_Screen Data_Item_Gauges_Display_Screen
        {
            // Also stopped by ScreenChanged after it has been created.
            get { return m_Data_Item_Gauges_Display_Screen == null ? m_Data_Item_Gauges_Display_Screen = new Data_Item_Gauges_Display_Screen() : m_Data_Item_Gauges_Display_Screen; }
        }

        public Histograms_Data_Item_Display_Screen Histograms_Data_Item_Display_Screen
        {
            // Not in ScreenChanged's list, unlike the other two data-item display screens above.
            get { return m_Histograms_Data_Item_Display_Screen == null ? m_Histograms_Data_Item_Display_Screen = new Histograms_Data_Item_Display_Screen() : m_Histograms_Data_Item_Display_Screen; }
        }


        public Data_Item_Selection_Screen Data_Item_Selection_Screen
        {
            // Created once and reused, so earlier selections held by the object stay across
            // visits.
            get { return m_Data_Item_Selection_Screen == null ? m_Data_Item_Selection_Screen = new Data_Item_Selection_Screen() : m_Data_Item_Selection_Screen; }
        }


        public Reflash_Screen Reflash_Screen
        {
            // Created on first use; no stop is issued for it when screens change.
            get { return m_Reflash_Screen == null ? m_Reflash_Screen = new Reflash_Screen() : m_Reflash_Screen; }
        }

        public Replace_ECU_Screen Replace_ECU_Screen
        {
            // Replace_ECU_Screen and Replace_ECU_Screen_1 are separate types with separate fields,
            // so each keeps its own single instance.
            get { return m_Replace_ECU_Screen == null ? m_Replace_ECU_Screen = new Replace_ECU_Screen() : m_Replace_ECU_Screen; }
        }

        public Replace_ECU_Screen_1 Replace_ECU_Screen_1
        {
            // Independent of Replace_ECU_Screen above and never stopped by ScreenChanged.
            get { return m_Replace_ECU_Screen_1 == null ? m_Replace_ECU_Screen_1 = new Replace_ECU_Screen_1() : m_Replace_ECU_Screen_1; }
        }

        public Guided_Diagnostics_Screen Guided_Diagnostics_Screen
        {
            // Its type name is what ScreenType.GUIDED_DIAGNOSTICS is meant to match. ScreenChanged
            // stops it on every change once it exists.
            get { return m_Guided_Diagnostics_Screen == null ? m_Guided_Diagnostics_Screen = new Guided_Diagnostics_Screen() : m_Guided_Diagnostics_Screen; }
        }

        public Reset_ECU_Screen Reset_ECU_Screen
        {
            // Lazily created and not stopped by ScreenChanged.
            get { return m_Reset_ECU_Screen == null ? m_Reset_ECU_Screen = new Reset_ECU_Screen() : m_Reset_ECU_Screen; }
        }

        public Write_Data_Screen Write_Data_Screen
        {
            get { return m_Write_Data_Screen == null ? m_Write_Data_Screen = new Write_Data_Screen() : m_Write_Data_Screen; }
        }

        public Update_ECU_Screen Update_ECU_Screen
        {
            get { return m_Update_ECU_Screen == null ? m_Update_ECU_Screen = new Update_ECU_Screen() : m_Update_ECU_Screen; }
        }

        public Test_Selection_Screen Test_Selection_Screen
        {
            // One shared instance, so the list it shows comes from the same object each time it is
            // displayed.
            get { return m_Test_Selection_Screen == null ? m_Test_Selection_Screen = new Test_Selection_Screen() : m_Test_Selection_Screen; }
        }

        public Module_Selection_Screen Module_Selection_Screen
        {
            get { return m_Module_Selection_Screen == null ? m_Module_Selection_Screen = new Module_Selection_Screen() : m_Module_Selection_Screen; }
        }

        public Module_Screen Module_Screen
        {
            // ScreenChanged stops this screen on every change once it has been created, and the
            // comment there states why.
            get { return m_Module_Screen == null ? m_Module_Screen = new Module_Screen() : m_Module_Screen; }
        }

        public Settings_Screen Settings_Screen
        {
            get { return m_Settings_Screen == null ? m_Settings_Screen = new Settings_Screen() : m_Settings_Screen; }
        }

        public Run_Test_Screen Run_Test_Screen
        {
            get { return m_Run_Test_Screen == null ? m_Run_Test_Screen = new Run_Test_Screen() : m_Run_Test_Screen; }
        }

        public MIL_Test_Screen MIL_Test_Screen
        {
            // Created on first read; ScreenChanged does not stop it.
            get { return m_MIL_Test_Screen == null ? m_MIL_Test_Screen = new MIL_Test_Screen() : m_MIL_Test_Screen; }
        }

        public O2_Heater_Test_Screen O2_Heater_Test_Screen
        {
            get { return m_O2_Heater_Test_Screen == null ? m_O2_Heater_Test_Screen = new O2_Heater_Test_Screen() : m_O2_Heater_Test_Screen; }
        }

        public Throttle_Position_Test_Screen Throttle_Position_Test_Screen
        {
            // Stopped by ScreenChanged after first creation.
            get { return m_Throttle_Position_Test_Screen == null ? m_Throttle_Position_Test_Screen = new Throttle_Position_Test_Screen() : m_Throttle_Position_Test_Screen; }
        }

        public Compression_Test_Screen Compression_Test_Screen
        {
            // Stopped by ScreenChanged after first creation.
            get { return m_Compression_Test_Screen == null ? m_Compression_Test_Screen = new Compression_Test_Screen() : m_Compression_Test_Screen; }
        }

        public Fuel_Pump_Test_Screen Fuel_Pump_Test_Screen
        {
            // Not in ScreenChanged's list, so nothing here stops it when the display moves on.
            get { return m_Fuel_Pump_Test_Screen == null ? m_Fuel_Pump_Test_Screen = new Fuel_Pump_Test_Screen() : m_Fuel_Pump_Test_Screen; }
        }

        public Injector_Test_Screen Injector_Test_Screen
        {
            get { return m_Injector_Test_Screen == null ? m_Injector_Test_Screen = new Injector_Test_Screen() : m_Injector_Test_Screen; }
        }

        public Ignition_Test_Screen Ignition_Test_Screen
        {
            get { return m_Ignition_Test_Screen == null ? m_Ignition_Test_Screen = new Ignition_Test_Screen() : m_Ignition_Test_Screen; }
        }

        public Set_Ignition_Timing_Test_Screen Set_Ignition_Timing_Test_Screen
        {
            // This and the four test screens after it are all stopped by ScreenChanged once
            // created.
            get { return m_Set_Ignition_Timing_Test_Screen == null ? m_Set_Ignition_Timing_Test_Screen = new Set_Ignition_Timing_Test_Screen() : m_Set_Ignition_Timing_Test_Screen; }
        }

        public Deactivate_Cylinders_Test_Screen Deactivate_Cylinders_Test_Screen
        {
            get { return m_Deactivate_Cylinders_Test_Screen == null ? m_Deactivate_Cylinders_Test_Screen = new Deactivate_Cylinders_Test_Screen() : m_Deactivate_Cylinders_Test_Screen; }
        }

        public Set_RPM_Test_Screen Set_RPM_Test_Screen
        {
            get { return m_Set_RPM_Test_Screen == null ? m_Set_RPM_Test_Screen = new Set_RPM_Test_Screen() : m_Set_RPM_Test_Screen; }
        }

        public Force_Closed_Open_Loop_Test_Screen Force_Closed_Open_Loop_Test_Screen
        {
            get { return m_Force_Closed_Open_Loop_Test_Screen == null ? m_Force_Closed_Open_Loop_Test_Screen = new Force_Closed_Open_Loop_Test_Screen() : m_Force_Closed_Open_Loop_Test_Screen; }
        }

        public Adjust_Injector_Time_Test_Screen Adjust_Injector_Time_Test_Screen
        {
            get { return m_Adjust_Injector_Time_Test_Screen == null ? m_Adjust_Injector_Time_Test_Screen = new Adjust_Injector_Time_Test_Screen() : m_Adjust_Injector_Time_Test_Screen; }
        }


        public Read_Data_Screen Read_Data_Screen
        {
            get { return m_Read_Data_Screen == null ? m_Read_Data_Screen = new Read_Data_Screen() : m_Read_Data_Screen; }
        }

        public Chart_Screen Chart_Screen
        {
            // Stopped by ScreenChanged once it has been created.
            get { return m_Chart_Screen == null ? m_Chart_Screen = new Chart_Screen() : m_Chart_Screen; }
        }

        public Data_Chart_Display_Screen Data_Chart_Display_Screen
        {
            // Separate instance from Chart_Screen, and it is not in ScreenChanged's list.
            get { return m_Data_Chart_Display_Screen == null ? m_Data_Chart_Display_Screen = new Data_Chart_Display_Screen() : m_Data_Chart_Display_Screen; }
        }

        public About_Screen About_Screen
        {
            get { return m_About_Screen == null ? m_About_Screen = new About_Screen() : m_About_Screen; }
        }

        public Reports_Screen Reports_Screen
        {
            get { return m_Reports_Screen == null ? m_Reports_Screen = new Reports_Screen() : m_Reports_Screen; }
        }

        public Report_Info_Entry_Screen Report_Info_Entry_Screen
        {
            get { return m_Report_Info_Entry_Screen == null ? m_Report_Info_Entry_Screen = new Report_Info_Entry_Screen() : m_Report_Info_Entry_Screen; }
        }

        public Create_Report_Screen Create_Report_Screen
        {
            get { return m_Create_Report_Screen == null ? m_Create_Report_Screen = new Create_Report_Screen() : m_Create_Report_Screen; }
        }

        public Select_ECH440_Screen Select_ECH440_Screen
        {
            get { return m_Select_ECH440_Screen == null ? m_Select_ECH440_Screen = new Select_ECH440_Screen() : m_Select_ECH440_Screen; }
        }

        public Manual_Screen Manual_Screen
        {
            get { return m_Manual_Screen == null ? m_Manual_Screen = new Manual_Screen() : m_Manual_Screen; }
        }

        public Fix_Serial_Screen Fix_Serial_Screen
        {
            get { return m_Fix_Serial_Screen == null ? m_Fix_Serial_Screen = new Fix_Serial_Screen() : m_Fix_Serial_Screen; }
        }

        public GD_Charts_List_Screen GD_Charts_List_Screen
        {
            // ScreenChanged stops it once it has been created.
            get { return m_GD_Charts_List_Screen == null ? m_GD_Charts_List_Screen = new GD_Charts_List_Screen() : m_GD_Charts_List_Screen; }
        }

        public TPS_AutoLearn_Screen TPS_AutoLearn_Screen
        {
            // ScreenChanged stops it once it has been created.
            get { return m_TPS_AutoLearn_Screen == null ? m_TPS_AutoLearn_Screen = new TPS_AutoLearn_Screen() : m_TPS_AutoLearn_Screen; }
        }

        public Base_Timing_Mode_Screen Base_Timing_Mode_Screen
        {
            // ScreenChanged stops it once it has been created.
            get { return m_Base_Timing_Mode_Screen == null ? m_Base_Timing_Mode_Screen = new Base_Timing_Mode_Screen() : m_Base_Timing_Mode_Screen; }
        }

        public Instruction_Node_Screen Instruction_Node_Screen
        {
            // One shared instance per node kind. Showing two instruction nodes one after another
            // reuses the same object, so it must be refilled for each node.
            get { return m_Instruction_Node_Screen == null ? m_Instruction_Node_Screen = new Instruction_Node_Screen() : m_Instruction_Node_Screen; }
        }

        public Conclusion_Node_Screen Conclusion_Node_Screen
        {
            get { return m_Conclusion_Node_Screen == null ? m_Conclusion_Node_Screen = new Conclusion_Node_Screen() : m_Conclusion_Node_Screen; }
        }

        public Question_Node_Screen Question_Node_Screen
        {
            get { return m_Question_Node_Screen == null ? m_Question_Node_Screen = new Question_Node_Screen() : m_Question_Node_Screen; }
        }

        public TroubleCode_Node_Screen TroubleCode_Node_Screen
        {
            get { return m_TroubleCode_Node_Screen == null ? m_TroubleCode_Node_Screen = new TroubleCode_Node_Screen() : m_TroubleCode_Node_Screen; }
        }

        public WarmUp_Node_Screen WarmUp_Node_Screen
        {
            get { return m_WarmUp_Node_Screen == null ? m_WarmUp_Node_Screen = new WarmUp_Node_Screen() : m_WarmUp_Node_Screen; }
        }

        public IdleSpeed_Node_Screen IdleSpeed_Node_Screen
        {
            get { return m_IdleSpeed_Node_Screen == null ? m_IdleSpeed_Node_Screen = new IdleSpeed_Node_Screen() : m_IdleSpeed_Node_Screen; }
        }

        public WriteSK_Screen WriteSK_Screen
        {
            // Stopped by ScreenChanged once created.
            get { return m_WriteSK_Screen == null ? m_WriteSK_Screen = new WriteSK_Screen() : m_WriteSK_Screen; }
        }

        public Idle_Node_Screen Idle_Node_Screen
        {
            get { return m_Idle_Node_Screen == null ? m_Idle_Node_Screen = new Idle_Node_Screen() : m_Idle_Node_Screen; }
        }

        /// <summary>
        /// Screen for updating the adapter's firmware (menu entry UpdateDevice).
        /// </summary>
        public Update_Device_Screen Update_Device_Screen
        {
            // Same lazy rule; not stopped by ScreenChanged.
            get { return m_Update_Device_Screen == null ? m_Update_Device_Screen = new Update_Device_Screen() : m_Update_Device_Screen; }
        }



        //Screen transitions
        /// <summary>
        /// The screen to navigate back to using the back button.
        /// </summary>
        public Base_Screen Back_Screen
        {
            // Returns whatever was last assigned, which may be null.
            get { return bsBack_Screen; }
            // Only stores the reference. Nothing is shown or started until GoBack runs, and a null
            // value disables GoBack.
            set { bsBack_Screen = value; }
        }

        /// <summary>
        /// A general flag to control the ability to navigate back through previous screens.
        /// </summary>
        public bool BackAllowed
        {
            // Read by callers that need to know whether back navigation is currently blocked.
            get { return m_BackAllowed; }
            // Setting false makes GoBack do nothing until it is set true again. Back_Screen is
            // left as it is either way.
            set { m_BackAllowed = value; }
        }

        /// <summary>
        /// Navigates to the Back_Screen.
        /// </summary>
        public void GoBack()
        {
            // When blocked, GoBack returns with no effect: the displayed screen, Back_Screen and
            // all running screens stay unchanged.
            if (m_BackAllowed)
            {

                // Puts the target into the presenter first, then stops screens, then starts the
                // target. If Back_Screen is null nothing changes.
                if (App.Instance.ScreenManager.Back_Screen != null)
                {
                    ((MainWindow)Application.Current.MainWindow).MainContentPresenter.Content = App.Instance.ScreenManager.Back_Screen;
                    // Runs after the swap and before StartScreen. If the target is itself a
                    // stoppable screen, say the Chart_Screen instance, it is stopped here and then
                    // started on the next line. Swapping these two calls would stop the screen
                    // that was just started.
                    App.Instance.ScreenManager.ScreenChanged();
                    // Starts the screen now on display. Back_Screen is not cleared, so calling
                    // GoBack again shows and starts the same screen again.
                    App.Instance.ScreenManager.Back_Screen.StartScreen();
                }
            }
        }

        /// <summary>
        /// Stops all possible screens that could be stopped - calls StopScreen on each.
        /// </summary>
        public void ScreenChanged()
        {
            // Checks each listed field in a fixed order and calls StopScreen on each one that is
            // not null, whether or not that screen is the one being left. StopScreen on these
            // screens can therefore be called while they are idle and more than once in a row.
            if (m_Trouble_Codes_Screen != null)
            {
                // Reached on every screen change once the trouble-codes screen has been built.
                m_Trouble_Codes_Screen.StopScreen();
            }

            if (m_Data_Item_Display_Screen != null)
            {
                // The data-item list display is stopped as well.
                m_Data_Item_Display_Screen.StopScreen();
            }

            if (m_Data_Item_Gauges_Display_Screen != null)
            {
                // The gauge display of data items is stopped in the same pass.
                m_Data_Item_Gauges_Display_Screen.StopScreen();
            }

            if (m_Chart_Screen  != null)
            {
                // The chart screen is stopped in the same way.
                m_Chart_Screen.StopScreen();
            }

            if (m_Guided_Diagnostics_Screen != null)
            {
                // Stopped so leaving guided diagnostics by any path runs its StopScreen.
                m_Guided_Diagnostics_Screen.StopScreen();
            }

            if (m_TPS_AutoLearn_Screen != null)
            {
                // The TPS auto-learn screen is stopped on each change.
                m_TPS_AutoLearn_Screen.StopScreen();
            }

            if (m_Base_Timing_Mode_Screen != null)
            {
                // The base-timing screen is stopped on each change.
                m_Base_Timing_Mode_Screen.StopScreen();
            }

            if (m_Set_Ignition_Timing_Test_Screen != null)
            {
                // The test screens from here to Adjust_Injector_Time are each stopped when
                // created.
                m_Set_Ignition_Timing_Test_Screen.StopScreen();
            }
            if (m_Deactivate_Cylinders_Test_Screen != null)
            {
                // Deactivate-cylinders test screen, stopped the same way.
                m_Deactivate_Cylinders_Test_Screen.StopScreen();
            }
            if (m_Set_RPM_Test_Screen != null)
            {
                // Set-RPM test screen, stopped the same way.
                m_Set_RPM_Test_Screen.StopScreen();
            }
            if (m_Force_Closed_Open_Loop_Test_Screen != null)
            {
                // Force closed/open loop test screen, stopped the same way.
                m_Force_Closed_Open_Loop_Test_Screen.StopScreen();
            }
            if (m_Adjust_Injector_Time_Test_Screen != null)
            {
                // Adjust-injector-time test screen, stopped the same way.
                m_Adjust_Injector_Time_Test_Screen.StopScreen();
            }
            if (m_Throttle_Position_Test_Screen != null)
            {
                // Throttle-position and compression test screens are stopped too. Other test
                // screens, such as MIL, O2 heater, fuel pump, injector and ignition, are not in
                // this list.
                m_Throttle_Position_Test_Screen.StopScreen();
            }
            if (m_Compression_Test_Screen != null)
            {
                // Compression test screen, stopped the same way.
                m_Compression_Test_Screen.StopScreen();
            }
            if (m_WriteSK_Screen != null)
            {
                // The WriteSK screen is stopped on each change.
                m_WriteSK_Screen.StopScreen();
            }
            if (m_GD_Charts_List_Screen != null)
            {
                // The guided-diagnostics chart list is stopped; Data_Chart_Display_Screen is not.
                m_GD_Charts_List_Screen.StopScreen();
            }
            // A running plug-in module is stopped on every change of screen.
            if (m_Module_Screen != null)
            {
                // Last in the sequence, so it runs after every other listed screen has been
                // stopped.
                m_Module_Screen.StopScreen();
            }
        }
    }
}
