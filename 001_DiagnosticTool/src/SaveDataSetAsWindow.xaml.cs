using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for SaveDataSetAsWindow.xaml
    /// </summary>
    public partial class SaveDataSetAsWindow : Window
    {
        /// <summary>
        /// A list containing the Ids of the Data Items currently on display
        /// </summary>
        private List<int> dataItemDisplayList;

        /// <summary>
        /// A constructor of a <see cref="SaveDataSetAsWindow"/>
        /// </summary>
        /// <param name="dataItemDisplayList">A reference to the current Data Items being displayed</param>
        public SaveDataSetAsWindow(List<int> dataItemDisplayList)
        {
            InitializeComponent();
            // The list is held by reference, so changes the caller makes before Save are what gets
            // written.
            this.dataItemDisplayList = dataItemDisplayList;

        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string name = txtName.Text.Trim();
            // An empty or whitespace-only name is ignored and the window stays open.
            if (name.Length > 0)
            {
                // The window stays open when SaveToFile returns false, so the user can try another
                // name.
                if (Data_Item_Selection_Screen.SaveToFile(name, dataItemDisplayList, true))
                {
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Cancels the save and closes the data save(set) box
        /// </summary>
        /// <param name="sender">Object that sent the Cancel command (unknown to us)</param>
        /// <param name="e">Arguments (unknown to us) provided by the caller</param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
