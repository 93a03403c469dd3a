/*
 * Shows one saved data archive as a list entry, labelled with a readable form of its file name,
 * and lets the user delete the archive file or export it to an Excel workbook. Export asks for a
 * target path on the UI thread. It then builds a DataSet from the archive's JSON on a thread-pool
 * thread, writes it, and sends the progress window's close and any error back through the
 * Dispatcher. The archive's first set holds one dictionary per recorded parameter, and each
 * becomes a worksheet. Each later set adds its first dictionary as a dated row on the sheet with
 * the matching name, and each vehicle-info group becomes its own sheet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ExportToExcel;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Diagnostic_Tool
{	/// <summary>
	/// Interaction logic for DataArchiveListViewItem.xaml
	/// </summary>
	public partial class DataArchiveListViewItem : UserControl
	{
		/// <summary>
		/// Filled from the archive's definitions set each time an export builds its DataSet, and
		/// read through RecordedData.
		/// </summary>
		List<Dictionary<string, string>> arrDataRecorded;
	    /// <summary>
	    /// Archive name as passed in, not a full path; FullPathToDataArchiveNamed turns it into one
	    /// for delete and export.
	    /// </summary>
	    string strFilename;
		
		public DataArchiveListViewItem(string name)
		{
		    strFilename = name;
			this.InitializeComponent();
			// The label shows the converted name, while strFilename keeps the raw one for file
			// lookups.
			String tmpDate = DataArchiveScreenManager.ConvertDatasetFilenameToReadable(name);
			lblDate.Content = tmpDate;
			btnDelete.Visibility = Visibility.Visible;
		}

	    public string Filename
	    {
	        get { return strFilename; }
	    }

	    private List<Dictionary<string, string>> RecordedData
		{
			get { return arrDataRecorded; }
			set { arrDataRecorded = value; }
		}
		
		void btnDelete_Click(object sender, RoutedEventArgs e)
		{
		    MessageBoxResult result = MessageBox.Show(Properties.Resources.AreYouSureDelete, 
		        lblDate.Content.ToString(), MessageBoxButton.YesNo, MessageBoxImage.Warning);
		    if (result == MessageBoxResult.No)
		    {
		        return;
		    }
		    try
		    {
		        File.Delete(App.Instance.ScreenManager.Data_Archives_Screen.FullPathToDataArchiveNamed(strFilename));
		    }
		    catch (Exception ex)
		    {
		        App.Log.DebugException("File.Delete() failed on File: " + strFilename, ex);
		        MessageBoxResult messageBoxResult
		            = MessageBox.Show(Properties.Resources.ErrorDeletingDataSet, Properties.Resources.AppTitle);
		    }
		    // Runs after both a successful and a failed delete, so the archive screen is rebuilt
		    // from whatever files remain.
		    App.Instance.ScreenManager.Data_Archives_Screen.StartScreen();
		}
		
		
		void btnExportExcel_Click(object sender, RoutedEventArgs e)
		{
		    // OverwritePrompt is off because the existing-file check below asks its own Yes/No
		    // question.
		    var SaveFileWindow = new SaveFileDialog
		                             {
		                                 FileName = strFilename + ".xlsx",
		                                 Filter = Properties.Resources.ExcelSpreadsheetFiles,
		                                 FilterIndex = 1,
		                                 RestoreDirectory = true,
		                                 OverwritePrompt = false
		                             };
		    bool? resultBool = SaveFileWindow.ShowDialog();
		    // Cancelling gives false or null, and either one ends the export.
		    if (resultBool != true)
		    {
		        return;
		    }
		    var sfname = SaveFileWindow.FileName;
		    if (File.Exists(sfname))
		    {
		        // Ask user to overwrite
            MessageBoxResult  messageBoxResult = MessageBox.Show(Properties.Resources.FileExistsOverwrite, 
                Properties.Resources.Overwrite, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (messageBoxResult != MessageBoxResult.Yes)
                return;

		    }
		    // One window per export, so a second export started meanwhile closes only its own.
		    MessageWindow msgWindow = new MessageWindow(Properties.Resources.Exporting, false);
		    msgWindow.Show();
		    // Building and writing the workbook run off the UI thread, and msgWindow and
		    // MessageBox are touched only inside Dispatcher.BeginInvoke.
		    ThreadPool.QueueUserWorkItem(ignored =>
		    {
		        try
		        {
		            // A false result is reported like an exception.
		            bool rslt = CreateExcelFile.CreateExcelDocument(CreateDataSetForExcel(), sfname);
		            Dispatcher.BeginInvoke(new Action(delegate
		        	{
		        		msgWindow.Close();
		        		msgWindow = null;
		        		if (!rslt)
		        		{
		        			MessageBox.Show(Properties.Resources.CouldNotCreateExcelFile, Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);
		        		}
		        	}));
		        }
		        catch (Exception ex)
		        {
		        	Dispatcher.BeginInvoke(new Action(delegate
		        	{
		        		msgWindow.Close();
		        		msgWindow = null;
		        		MessageBoxResult messageBoxResult 
		        			= MessageBox.Show(Properties.Resources.CouldNotCreateExcelFile + "\r\n" + ex.Message, 
		        			                  Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);
		        	}));
		        }
		    });
		}


	    /// <summary>
	    /// Excel limits worksheet names to 31 characters, so longer names are cut, and refuses
	    /// [ ] : \ / ? * in them. A missing "Description" or "Units" key leaves whatever was built
	    /// so far. For example, Description "Vehicle Speed" with Units "km/h" gives
	    /// "VehicleSpeed(km-h)".
	    /// </summary>
	    string MakeSheetName( Dictionary<string, string> rec )
	    {
	        // Starts empty so that a record without "Description" yields an empty sheet name.
	        string Name = "";
	        try
	        {
	            Name = rec["Description"];
	            if (rec["Units"].ToString().Length > 0)
	            {
	                Name += " [" + rec["Units"] + "]";
	            }
	            // Tables are matched by this exact string at both build and lookup.
	            Name = Name.Replace(" ", "").Replace('[', '(').Replace(']', ')').Replace(':', '-').Replace('\\', '-').Replace('/', '-').Replace('?', '-').Replace('*', '-');
	        }
	        catch
	        {
	                
	        }
            // The cut comes after the replacements, so the 31 characters counted are the cleaned
            // ones.
            if (Name.Length > 31)
            {
                Name = Name.Substring(0, 31);
            }
	        return Name;
	    }
	    
        
		DataSet CreateDataSetForExcel()
		{
		    var rc = new DataSet();
		    
			DataStoredArchive defs;
			// The whole archive file is read and deserialized into DataStoredArchive before any
			// table is made.
			using (var jsonReader = new StreamReader(App.Instance.ScreenManager.Data_Archives_Screen.
			                                  FullPathToDataArchiveNamed(strFilename)))
			{
				defs = JsonConvert.DeserializeObject<DataStoredArchive>(jsonReader.ReadToEnd());
			}

		    var arrDataTables = new List<DataTable>();
            // initialize list of the recorded Parameter descriptions:
		    arrDataRecorded = defs.dataArchiveSets[0];
		    foreach (var rec in arrDataRecorded)
		    {
                // Two string columns per sheet: the date text and the raw value text.
                DataTable newDataTable = new DataTable( MakeSheetName(rec)); 
			    // Create Date Column
			    newDataTable.Columns.Add(Properties.Resources.DateHeaderLabel, Type.GetType("System.String"));
		        // Create Data Column
			    newDataTable.Columns.Add(Properties.Resources.DataHeaderLabel, Type.GetType("System.String"));

                // Add datatable to storage list
                arrDataTables.Add(newDataTable);
		    }
		    // Add each data element from the archive to the appropriate DataTable
		    foreach (var dataArchiveSet in defs.dataArchiveSets)
		    {
		        // skip the parameter definitions table
		        if (dataArchiveSet == defs.dataArchiveSets[0]) continue;
		        // Only the first dictionary of each later set is read; it must carry Date, ValueSI
		        // and the same Description and Units as its definition for MakeSheetName to find
		        // its sheet.
		        Dictionary<string, string> rec = dataArchiveSet[0];
		        // Placeholder only: it is overwritten by the parsed date, or the record is
		        // dropped.
		        DateTime newRecordDate = DateTime.Now;
		        // A record is kept if Date parses and ValueSI is numeric; otherwise it is kept
		        // only when ValueSI isn't "true" and CurrentValue is numeric. For example, ValueSI
		        // "true" is dropped and ValueSI "false" with CurrentValue "0" is kept. Any missing
		        // key drops the record.
		        bool shouldInclude = true;
		        try
		        {
		            newRecordDate = Convert.ToDateTime(rec["Date"]);
		        }
		        catch {shouldInclude = false;}
		        if (shouldInclude)
		        {
		            // This could be a boolean or string or number
		            try
		            {
		                Convert.ToDouble(rec["ValueSI"]);
		            }
		            catch
		            {
		                try
		                {
		                    if (!rec["ValueSI"].Equals("true"))
		                    {
		                        try
		                        {
		                            Convert.ToDouble(rec["CurrentValue"]);
		                        }
		                        catch
		                        {
		                            shouldInclude = false;
		                        }
		                    }
		                    else
		                    {
		                        shouldInclude = false;
		                    }
		                }
		                catch
		                {
		                    shouldInclude = false;
		                }
		            }
		        }
		        if (shouldInclude)
		        {
		            // Fields are zero-padded, so month 3, hour 9 and millisecond 7 print as "03",
		            // "09" and "007"; the year is unpadded.
		            var dateString = newRecordDate.Year + "/" + 
                            newRecordDate.Month.ToString("00") + "/" + 
                            newRecordDate.Day.ToString("00") + " " +
		                    newRecordDate.Hour.ToString("00") + ":" +
		                    newRecordDate.Minute.ToString("00") + ":" +
		                    newRecordDate.Second.ToString("00") + "." +
		                    newRecordDate.Millisecond.ToString("000");
		            // ValueSI is written even when CurrentValue was the field that passed the
		            // numeric check.
		            var valueString = rec["ValueSI"];
		            foreach (var dataTable in arrDataTables)
		            {
		                // Every table whose name matches receives the row, not just the first.
		                if (dataTable.TableName.Equals(MakeSheetName(rec)))
		                {
		                    dataTable.Rows.Add(dateString, valueString);
		                }
		            }
		        }
		    }
		    foreach (var dataTable in arrDataTables)
		    {
		        rc.Tables.Add(dataTable);
		    }
            // Now add all of the Vehicle's Properties as separate worksheets
		    foreach (var pair in defs.vehicleInfo)
		    {
		        // The group's key names the sheet, and its entries become Key/Data rows.
		        var table = new DataTable(pair.Key);
		        table.Columns.Add("Key", Type.GetType("System.String"));
		        table.Columns.Add(Properties.Resources.DataHeaderLabel, Type.GetType("System.String"));
                foreach (var KV in pair.Value)
                {
                    table.Rows.Add(KV.Key, KV.Value);
                }
                // The Signal_Codes group is built but not added, so it never reaches the workbook;
                // the comparison is case-sensitive.
                if (!table.TableName.Equals("Signal_Codes"))
                {
                    rc.Tables.Add(table);
                }
		    }
		    // Parameter sheets come first, in definition order, followed by the vehicle-info
		    // sheets.
		    return rc;
		}
	}
}
