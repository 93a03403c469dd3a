using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Fix_Serial_Screen.xaml
    /// </summary>
    public partial class Fix_Serial_Screen : Screens.Base_Screen
    {
        #region Members

        private bool _bSerialNumberFixed;
        private bool _bTaskRunning;
        private bool _bContinue;
        private bool _bUserCancelled;
        private CancelMessageWindow formProgress;
        private DialogWindow messageWindow;
        private CheckForBadSerialNumber _cheeckForBadSerialNumber;
        private List<object[]> _ecuIds;
        private string _cEngineSpecNumber = "";
        private string _cEngineSerialNumber = "";
        private string _cWarningMessage = "";

        #endregion

        #region Constructors

        public Fix_Serial_Screen()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties
        #endregion

        #region Methods

        #region Public Methods

        #region Properties

        public String EngineSpecNumber
        {
            get { return _cEngineSpecNumber; }
        }

        public String EngineSerialNumber
        {
            get { return _cEngineSerialNumber; }
        }

        #endregion

        #region Commands

        #endregion

        #region Events

		/// <summary>
		/// The flags are cleared before navigating back so that running workers see _bUserCancelled
		/// and stop at their next check.
		/// </summary>
		public override void UserCancelled()
		{
			_bTaskRunning = false;
			_bUserCancelled = true;
			_bContinue = false;
			base.UserCancelled();

			btnBack.IsEnabled = true;
			btnContinue.IsEnabled = false;
			App.Instance.ScreenManager.BackAllowed = true;
			btnBack.btnBack_Click(this, null);
		}


		/// <summary>
		/// StartScreen - prepares the screen
		/// </summary>
		public override void StartScreen()
        {
			App.Log.Debug("StartScreen called.");

			// Back from this screen always returns to engine selection.
			App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Engine_Selection_Screen;

			//We overide StartScreen for this screen because if we are connected to the internet
			//then the serial number can be fixed.  If we are not connected then we need
			//to display a message saying that the serial number cannot be fixed because
			//we are not connected
            ctlVehicleSelected.Description = App.Instance.Vehicle.Description;
            // Both a direct connection and a proxy with accepted credentials count as online. Any
            // other state sends the technician to the menu, because the fix depends on the online
            // check.
            if ((App.Instance.ConnectedToInternet == App.InternetCheckerState.Connected) ||
            		(App.Instance.ConnectedToInternet == App.InternetCheckerState.ProxyCredentialsOk))
            {
					App.Instance.ScreenManager.BackAllowed = false;  //Does not work while checking the scan file so dont allow to go back.

					App.Log.Debug("StartScreen - Connected to the internet so we can proceed normally.");
					ctlScreenMessage.Text = Properties.Resources.FixSerialNumberMessage;
			}
            else
            {
					App.Log.Debug("StartScreen - Not connected to the internet so issue message.");
					ctlScreenMessage.Text = Properties.Resources.CannotFixSerialNumberMessage + "\n" +
					                        Properties.Resources.ServerNotAvailable;
					btnContinue.IsEnabled = false;
					listSerialNumber.Items.Clear();
					((MainWindow)(Application.Current.MainWindow)).NewVehicleConnected();
					((MainWindow)(Application.Current.MainWindow)).ContentPanel.Content = App.Instance.ScreenManager.Menu_Screen;
					App.Instance.ScreenManager.Menu_Screen.StartScreen();
					// Returning here skips the entry list setup and the ECU ID read, since the
					// menu screen has already taken over the content panel.
					return;
			}

			// If StartScreen is entered again while a background task is running or continuing,
			// the current state is kept and nothing new is queued.
			if (_bTaskRunning || _bContinue)
			{
				//Task is already running - let continue
				return;
			}

			//We are connected to the internet so lets try to fix the serial number
			_bSerialNumberFixed = false;

			// These resets happen only on a fresh start. DoWriteSerial clears _bSerialNumberFixed
			// itself before each read-back.
			_cEngineSerialNumber = "";
			_cWarningMessage = "";
			_ecuIds = null;

			listSerialNumber.ItemsSource = null;
			listSerialNumber.Items.Clear();
            string sSerialNumberName = App.Instance.DataLayerObj.GetDescriptionByTagName("PublicSerialNumberIDTagName", "PublicSerialNumberIDTagName");
            SerialEntryHiddenItem serialItem = new SerialEntryHiddenItem();
            serialItem.ItemName = sSerialNumberName;
            serialItem.ItemValue = "";
            serialItem.TagName = "PublicSerialNumberIDTagName";
            // Entry order matters. btnContinue_Click reads Items[0] as the typed number and
            // Items[1] as the confirmation, by position.
            listSerialNumber.Items.Add(serialItem);

            //Add the second serial number so that the user can enter it mulitple times.
            serialItem = new SerialEntryHiddenItem();
            serialItem.ItemName = sSerialNumberName;
            serialItem.ItemValue = "";
            serialItem.TagName = "PublicSerialNumberIDTagName";
            // The confirmation entry starts hidden. Its visibility is the only marker of whether
            // the first Continue press has happened.
            serialItem.Visibility = Visibility.Hidden;
            listSerialNumber.Items.Add(serialItem);

            btnBack.IsEnabled = false;
			btnContinue.IsEnabled = false;
			App.Instance.ScreenManager.BackAllowed = false;
			_bUserCancelled = false;

			formProgress = new CancelMessageWindow(Properties.Resources.GettingECUIDInfo, this);
			formProgress.Show();

			// The ECU read runs on a pool thread. Every UI change from that work goes back through
			// the Dispatcher.
			System.Threading.ThreadPool.QueueUserWorkItem(GetScanFile);
		}

		/// <summary>
		/// OnMovingNext 
		/// </summary>
		private void OnMovingNext()
		{
			App.Log.Debug("OnMovingNext called.");
			
			btnBack.IsEnabled = false;
            btnContinue.IsEnabled = false;
            App.Instance.ScreenManager.BackAllowed = false;
            _bUserCancelled = false;

			System.Threading.ThreadPool.QueueUserWorkItem(DoWriteSerial);
		}
		#endregion

		#region Buttons
		private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
			try
			{
				//Get the serial number string from the listSerialNumber item - a more
				//complicated version but it should make sense as to what and how it is done.
				bool bValidNumber = false;
				// The text is trimmed and uppercased, then written back so the box shows what will
				// be checked. The second entry gets the same treatment before the two are
				// compared, so case and spaces never cause a mismatch.
				string sEnteredSerialNumber = ((SerialEntryHiddenItem)listSerialNumber.Items[0]).ctlSerialEntry.Password.Trim().ToUpper();
				((SerialEntryHiddenItem)listSerialNumber.Items[0]).ctlSerialEntry.Password = sEnteredSerialNumber;

				// The pattern is anchored and ends in exactly four characters from the resource
				// set, after any run of digits. With the length fixed at 10, a match is always six
				// digits followed by four of those characters, e.g. "123456" plus four allowed
				// characters.
				if (sEnteredSerialNumber.Length == 10)
				{
					// Validate that the serial number is a valid one with all numbers at the front and then
					// alpha totally at the end (ie. xxxxxdcar)
					Regex check = new Regex($"(^([0-9]*)(([{Properties.Resources.Bad_Serial_Number_Fix_Id}][{Properties.Resources.Bad_Serial_Number_Fix_Id}][{Properties.Resources.Bad_Serial_Number_Fix_Id}][{Properties.Resources.Bad_Serial_Number_Fix_Id}]))$)");
					if (check.IsMatch(sEnteredSerialNumber))
					{
						bValidNumber = true;
						_cEngineSerialNumber = sEnteredSerialNumber;
					}
				}

				//It has to be a ten character string 
				if (!bValidNumber)
				{
					formProgress.Close();
					btnBack.IsEnabled = true;
					btnContinue.IsEnabled = true;
					App.Instance.ScreenManager.BackAllowed = true;
					_bTaskRunning = false;

					string error = Properties.Resources.InvalidFixEngineSerialNumber;
					messageWindow = new DialogWindow(error);
					messageWindow.ShowDialog();
					messageWindow = null;
					return;
				}

				//Second time we make sure the two entered serial numbers are the same.
				if (((SerialEntryHiddenItem)listSerialNumber.Items[1]).Visibility == Visibility.Hidden)
				{
					ctlScreenMessage.Text = Properties.Resources.EnterSerialAgain;

                    //Show the second serial number textbox so that the user can re-enter it.
                    ((SerialEntryHiddenItem)listSerialNumber.Items[1]).Visibility = Visibility.Visible;
					return;
				}
				else
				{
					//Compare the two enter serial numbers
					if (!((SerialEntryHiddenItem) listSerialNumber.Items[1]).ctlSerialEntry
						       .Password.Trim()
						       .ToUpper()
						       .Equals(sEnteredSerialNumber))
					{
						formProgress.Close();
						btnBack.IsEnabled = true;
						btnContinue.IsEnabled = true;
						App.Instance.ScreenManager.BackAllowed = true;
						_bTaskRunning = false;

						string error = Properties.Resources.InvalidFixEngineSerialNumber;

						messageWindow = new DialogWindow(error);
						messageWindow.ShowDialog();
						messageWindow = null;
						return;
					}
				}

				//Move onto the next stage which is to check if it is valid.
				btnBack.IsEnabled = false;
				btnContinue.IsEnabled = false;
				App.Instance.ScreenManager.BackAllowed = false;
				_bUserCancelled = false;

				formProgress = new CancelMessageWindow(Properties.Resources.CheckingSerialNumber, this);
				formProgress.Show();

				// CheckForBadSN uses the service check URL. Its answer arrives in
				// CheckForBadSerialResult, which also handles the answer from the second check
				// that GotScanFile starts after a confirmed write.
				System.Threading.ThreadPool.QueueUserWorkItem(CheckForBadSN);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Properties.Resources.AppTitle);
			}
        }
		#endregion

		#region Window Events
		#endregion


		#endregion

		#region Internal & Private Methods
		#region Properties
		#endregion

        /// <summary>
        /// Runs on the UI thread, from the dispatcher delegate in CheckForBadSerialResult. The spec
        /// number is written only after the serial number write returns true. Any failure shows a
        /// message, closes the progress window and stops before the read-back, so no write is
        /// reported as confirmed without it.
        /// </summary>
        private void UpdateEngineSerialNumber()
        {
            try
            {
                byte[] bytes = _cEngineSerialNumber.StringToByteArray();
                App.Log.Debug($"Writing Engine Serial Number {_cEngineSerialNumber}.");
                if (!App.Instance.Vehicle.ECM.WriteIDValue("PublicSerialNumberIDTagName", bytes))
                {
                    throw new Exception(Properties.Resources.CouldNotWrite + "Serial Number");
                }
                App.Log.Debug($"Written Engine Serial Number {_cEngineSerialNumber} successfully.");
                bytes = _cEngineSpecNumber.StringToByteArray();
                App.Log.Debug($"Writing Engine Spec Number {_cEngineSerialNumber}.");
                if (!App.Instance.Vehicle.ECM.WriteIDValue("EngineSpecNumberTagName", bytes))
                {
                    throw new Exception(Properties.Resources.CouldNotWrite + "Engine Spec Number");
                }
                App.Log.Debug($"Written Engine Spec Number {_cEngineSpecNumber} successfully.");
            }
            catch (Exception ex)
			{
				formProgress.Close();
				MessageBox.Show(ex.Message, Properties.Resources.AppTitle);
				btnBack.IsEnabled = true;
				App.Instance.ScreenManager.BackAllowed = true;
				_bTaskRunning = false;
				return;
			}
			// Reached only when both writes returned true. OnMovingNext queues DoWriteSerial,
			// which reads the value back from the ECU.
			OnMovingNext();
		}
		#endregion

		#region Event Response Delegates
		/// <summary>
		/// CheckForBadSerialResult - Handler when CheckForBadSerialNumber completes - returns the result from the URL
		/// </summary>
		/// <param name="response"></param>
		public void CheckForBadSerialResult(CheckForBadSerialNumber.CheckForBadSerialNumberResponseType response)
		{
			// This can be called from the thread that made the web call, so all UI work below is
			// marshalled through the Dispatcher.
			App.Log.Debug("CheckForBadSerialResult - response - message is " + response.message);

			// At this stage we have done the web check so freeup the main menu.
			Dispatcher.BeginInvoke((System.Action) delegate
				{
					//Clear the busy status
					((MainWindow) (App.Instance.MainWindow)).ShowStatusMessage("");

					//Reenable the continue button
					btnContinue.IsEnabled = true;
					this.Cursor = System.Windows.Input.Cursors.Arrow;

					// Any result other than exactly "OK" ends this attempt. The service message is
					// shown and the buttons are re-enabled.
					if (!response.result.Equals("OK"))
					{
						//close the message so the grid is read only again
						formProgress.Close();
						btnBack.IsEnabled = true;
						btnContinue.IsEnabled = true;
						App.Instance.ScreenManager.BackAllowed = true;
						_bTaskRunning = false;

						string error = Properties.Resources.Error;
						// display the result.
                        messageWindow = new DialogWindow(error + "\n" + response.message);
                        messageWindow.ShowDialog();
                        messageWindow = null;
                        return;
					}

					//If we have valid engine serial number then lets try writing it to the ECU
					if (response.message.Equals("ValidEngineSerialNumber"))
					{
								UpdateEngineSerialNumber();
					}
					else if (response.message.Equals("ValidEngineSpecNumber"))
					{
							formProgress.Close();

							btnBack.IsEnabled = true;
							btnContinue.IsEnabled = true;
							App.Instance.ScreenManager.BackAllowed = true;
							_bTaskRunning = false;

							((MainWindow)(Application.Current.MainWindow)).ContentPanel.Content =
							App.Instance.ScreenManager.Engine_Selection_Screen;
							// A valid spec number leaves this screen for engine selection and
							// starts that screen's update check.
							App.Instance.ScreenManager.Engine_Selection_Screen.CheckForUpdate();
					}
					else if (response.message.Equals("NotABadEngineSerialNumber"))
					{
							formProgress.Close();
							btnBack.IsEnabled = true;
							btnContinue.IsEnabled = true;
							App.Instance.ScreenManager.BackAllowed = true;
							_bTaskRunning = false;

							string error = Properties.Resources.NotABadEngineSerialNumber;

							messageWindow = new DialogWindow(error);
							messageWindow.ShowDialog();
							messageWindow = null;
						}
				});
		}

		/// <summary>
		/// CheckForBadSerialError - Handler when CheckForBadSerialNumber encounters
		/// an (web) error while making the call.
		/// </summary>
		/// <param name="ex"></param>
		/// <param name="helpLink"></param>
		private void CheckForBadSerialError(Exception ex, string helpLink)
		{
			App.Log.Debug("CheckForBadSerialError - called.  helpLink is " + helpLink);
			Dispatcher.BeginInvoke((System.Action)delegate
				{
					//close the message so the grid is read only again
					formProgress.Close();
					btnBack.IsEnabled = true;
					btnContinue.IsEnabled = true;
					App.Instance.ScreenManager.BackAllowed = true;
					_bTaskRunning = false;

					//There was a web error encountered
					string message = (ex == null) ? "" : ex.Message;
					string error = Properties.Resources.Error + "\n" + message + "\n" + helpLink;

					messageWindow = new DialogWindow(error);
					messageWindow.ShowDialog();
					messageWindow = null;
					return;
				});
		}
		#endregion

		#region Background Tasks
		#region GetScanFile - Background Worker
        /// <summary>
        /// GetScanFile - reads the ECU IDs from the vehicle
        /// </summary>
        /// <param name="State"></param>
        private void GetScanFile(Object State)
		{
			//We are doing work
			_bTaskRunning = true;

			try
			{
				int retryCount = 0;
				bool bKeepTrying = true;
				//Dont break immediately - loop only three times - breaks if no ID's and returns
				while (bKeepTrying && retryCount < 3)
				{
					App.Log.Debug("Loop try.");
					_ecuIds = App.Instance.Vehicle.GetAllECUID_Ids();

					if (_ecuIds == null)
					{
						_bTaskRunning = false;
						throw new Exception(Properties.Resources.FixSerialNumberError);
					}

					//Read the ECUID list of the display engine ECUs
					foreach (PRIVIVANVehicle.ECU.IECU ecu in App.Instance.Vehicle.ECUs)
					{
						if (ecu.EngineType == PRIVIVAN.DNL2.Core.EngineType.Display_Engine)
						{
							// The ECUID list of each display engine ECU is read between the two
							// GetAllECUID_Ids calls. The IDs are then iterated from the second
							// call, which comes after that read.
							ecu.EcuId.GetECUIDList(App.Instance.AccessLevel, true);
						}
					}

					_ecuIds = App.Instance.Vehicle.GetAllECUID_Ids();
					foreach (object[] val in _ecuIds)
					{
						//Find the ECU
						foreach (PRIVIVANVehicle.ECU.IECU ecu in App.Instance.Vehicle.ECUs)
						{
							// Each entry holds the ECU database identifier at index 0 and the
							// ECUID id at index 1. Both are cast to int.
							if ((int)val[0] == ecu.ECUDBIdentifier)
							{
								//Get the ECUID Information
								Object[] ecuIdInfo = ecu.EcuId.GetECUIDNameAndValueById((int)val[1]);
								if (!string.IsNullOrEmpty((string)ecuIdInfo[1]))
								{
									//We have the ECUID value so no need to try again.
									bKeepTrying = false;
									// The break leaves only the inner ECU loop. The outer loop
									// still finishes this pass, and the while condition then
									// stops.
									break;
								}
							}

							//Need to cancel thread
							if (_bUserCancelled)
							{
								_bTaskRunning = false;
								return;
							}
						}
					}
					retryCount++;
				}
				// The fix writes the spec number back after the serial number: it is the one read here (null when unreadable, which stops the fix before that write).
				_cEngineSpecNumber = App.Instance.Vehicle.ECM.ReadIDValue("EngineSpecNumberTagName");
			}
			catch (Exception ex)
			{
				_cWarningMessage = Properties.Resources.FixSerialNumberError + "\n" + ex.Message;

				App.Log.ErrorException(Properties.Resources.FixSerialNumberError, ex);
				Dispatcher.BeginInvoke((System.Action)delegate
				{
					//close the message so the grid is read only again
					formProgress.Close();
					MessageBox.Show(_cWarningMessage, Properties.Resources.AppTitle);
					btnBack.IsEnabled = true;
					btnContinue.IsEnabled = true;
					App.Instance.ScreenManager.BackAllowed = true;
				});
				_bTaskRunning = false;  //Finished
				return;
			}
			// The UI is reset the same way whether or not the user cancelled. Only the branch
			// taken differs.
			_bTaskRunning = false;  //Finished

			//Continue
			if (_bUserCancelled)
			{
				Dispatcher.BeginInvoke((System.Action)delegate
				{
					//close the message so the grid is read only again
					formProgress.Close();
					btnBack.IsEnabled = true;
					btnContinue.IsEnabled = true;
					App.Instance.ScreenManager.BackAllowed = true;
				});
			}
			else
			{
				Dispatcher.BeginInvoke((System.Action)delegate
				{
					//close the message so the grid is read only again
					formProgress.Close();
					btnBack.IsEnabled = true;
					App.Instance.ScreenManager.BackAllowed = true;
					btnContinue.IsEnabled = true;
				});
			}
		}
        #endregion

        #region DoWriteSerial
        /// <summary>
        /// Read-back after the write. The value stored under the serial tag must equal the entered
        /// number before the second online check is run.
        /// </summary>
        private void DoWriteSerial(Object State)
        {
			_bTaskRunning = true;
			_bSerialNumberFixed = false;

			try
            {
	            int retryCount = 0;
	            bool bKeepTrying = true;
	            //Dont break immediately - loop only three times - breaks if no ID's and returns
	            while (bKeepTrying && retryCount < 3)
	            {
					App.Log.Debug("Loop try.");
	                _ecuIds = App.Instance.Vehicle.GetAllECUID_Ids();

					if (_ecuIds == null)
					{
						_bTaskRunning = false;
						throw new Exception(Properties.Resources.FixSerialNumberError);
					}

					//Read the ECUID list of the display engine ECUs
					foreach (PRIVIVANVehicle.ECU.IECU ecu in App.Instance.Vehicle.ECUs)
					{
						if (ecu.EngineType == PRIVIVAN.DNL2.Core.EngineType.Display_Engine)
						{
							ecu.EcuId.GetECUIDList(App.Instance.AccessLevel, true);
						}
					}

					_ecuIds = App.Instance.Vehicle.GetAllECUID_Ids();
					foreach (object[] val in _ecuIds)
					{
						//Find the ECU
						foreach (PRIVIVANVehicle.ECU.IECU ecu in App.Instance.Vehicle.ECUs)
						{
							if ((int)val[0] == ecu.ECUDBIdentifier)
							{
								//Get the ECUID Information
								Object[] ecuIdInfo = ecu.EcuId.GetECUIDNameAndValueById((int)val[1]);

								App.Log.Debug("ecuIdInfo[0] is " + ecuIdInfo[0] + "  ecuIdInfo[2] is " + ecuIdInfo[2] + "  ecuIdInfo[1] is " + ecuIdInfo[1]);

								// ecuIdInfo[2] holds the tag name and ecuIdInfo[1] the value. The
								// comparison is trimmed but case-sensitive. The entered number is
								// already uppercase.
								if (ecuIdInfo[2].Equals("PublicSerialNumberIDTagName"))
								{
									if (_cEngineSerialNumber.Trim().Equals(((string)ecuIdInfo[1]).Trim()))
									{
										// The flag was cleared when this read-back began. One
										// matching ECU is enough for the write to count as
										// confirmed.
										_bSerialNumberFixed = true;
									}
								}
							}

							//Need to cancel thread
							if (_bUserCancelled)
							{
								Dispatcher.BeginInvoke((System.Action)delegate
								{
									//close the message so the grid is read only again
									formProgress.Close();
									btnBack.IsEnabled = true;
									btnContinue.IsEnabled = true;
									App.Instance.ScreenManager.BackAllowed = true;
								});
								_bTaskRunning = false;  //Finished
								return;
							}
						}
					}
					retryCount++;
				}
			}
			catch (Exception ex)
			{
				_cWarningMessage = Properties.Resources.FixSerialNumberError + "\n" + ex.Message;

				App.Log.ErrorException(Properties.Resources.FixSerialNumberError, ex);
				Dispatcher.BeginInvoke((System.Action) delegate
				{
						//close the message so the grid is read only again
						formProgress.Close();
						MessageBox.Show(_cWarningMessage, Properties.Resources.AppTitle);
						btnBack.IsEnabled = true;
						btnContinue.IsEnabled = true;
						App.Instance.ScreenManager.BackAllowed = true;
				});
                _bTaskRunning = false;  //Finished
                return;
			}
			_bTaskRunning = false;  //Finished

			// On a confirmed write the progress window stays open and a second pool task runs the
			// next online check. The failure branch closes the window and asks for a retry.
			if (_bSerialNumberFixed)
			{
                App.Log.Debug("DoWriteSerial - Serial number was written.");
                Dispatcher.BeginInvoke((System.Action)delegate()
                {
                    App.Log.Debug("DoWriteSerial - About to show embedded busy.");
                    btnContinue.IsEnabled = false;
                    this.Cursor = System.Windows.Input.Cursors.Wait;
                });

                // GotScanFile uses the diesel check URL. Its result comes back through
                // CheckForBadSerialResult as well.
                System.Threading.ThreadPool.QueueUserWorkItem(GotScanFile);
            }
            else
            {
                App.Log.Debug("DoWriteSerial - About to show message box.");
                //Switch to the main thread to show the message box
                Dispatcher.BeginInvoke((System.Action)delegate
                {
                    //close the message so the grid is read only again
                    formProgress.Close();
                    btnBack.IsEnabled = true;
                    btnContinue.IsEnabled = true;
                    App.Instance.ScreenManager.BackAllowed = true;
                    string error = Properties.Resources.EngineSerialNumberWriteFailedTryAgain;
                    messageWindow = new DialogWindow(error);
                    messageWindow.ShowDialog();
                    messageWindow = null;
                });
            }
        }
        #endregion

        #region GotScanFile - BackgroundTask
        /// <summary>
        /// GotScanFile - makes the call to check if we have a bad serial number
        /// </summary>
        /// <param name="State"></param>
        private void GotScanFile(Object State)
		{
            // A new checker replaces the previous one, so only the latest request's object is kept
            // in the field.
            _cheeckForBadSerialNumber = new CheckForBadSerialNumber(CheckForBadSerialResult, CheckForBadSerialError, _cEngineSerialNumber, Properties.Resources.Bad_Serial_Number_Diesel_Check_URL);
			_cheeckForBadSerialNumber.DoCheckForBadSerialNumber();
		}
		#endregion

		#region CheckForBadSN - BackgroundTask
		private void CheckForBadSN(Object State)
		{
            _cheeckForBadSerialNumber = new CheckForBadSerialNumber(CheckForBadSerialResult, CheckForBadSerialError, _cEngineSerialNumber, Properties.Resources.Bad_Serial_Number_Service_Check_URL);
            _cheeckForBadSerialNumber.DoCheckForBadSerialNumber();
        }
        #endregion
        #endregion
        #endregion
    }
}
