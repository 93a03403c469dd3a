/*
 * One row of a data item selection list. It keeps the id and name tag it was built with and calls
 * back into its owning screen whenever its check box handler runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for DataItemSelectionListViewItem.xaml
    /// </summary>
    public partial class DataItemSelectionListViewItem : UserControl
    {
        /// <summary>
        /// Callback from the owning screen. It takes no arguments, so the call does not report
        /// which row changed or whether it is now checked.
        /// </summary>
        private Data_Item_Selection_Screen.CheckItemType checkItem;

        private int _id;
        private String _nametag;

        public DataItemSelectionListViewItem(int id, String nametag,
            Data_Item_Selection_Screen.CheckItemType itemChecked)
        {
            // The callback is stored before InitializeComponent. If the markup's initial state
            // fires the check box handler during loading, checkItem is already set.
            checkItem = itemChecked;
            _id = id;
            _nametag = nametag;
            InitializeComponent();
        }

        public int Id
        { get { return _id; } }

        public String NameTag
        { get { return _nametag; } }

        /// <summary>
        /// Check box selected/deselected event handler
        /// </summary>
        /// <param name="sender">object that created the event</param>
        /// <param name="e">arguments</param>
        private void chkSelected_Checked(object sender, RoutedEventArgs e)
        {
            checkItem();
        }

    }
}
