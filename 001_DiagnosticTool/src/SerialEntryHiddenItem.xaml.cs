/*
 * Entry row that pairs a caption label with a serial-entry control, whose text is read and written
 * through its Password property, plus a free-form tag string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for SerialEntryHiddenItem.xaml
    /// </summary>
    public partial class SerialEntryHiddenItem : UserControl
    {
        /// <summary>
        /// Plain storage behind TagName, not linked to FrameworkElement.Tag.
        /// </summary>
        string tag;
        public SerialEntryHiddenItem()
        {
            InitializeComponent();
        }
        public string ItemName
        {
            get { return lbl.Content.ToString(); }
            set { lbl.Content = value; }
        }
        public string ItemValue
        {
            get { return ctlSerialEntry.Password; }
            set { ctlSerialEntry.Password = value; }
        }

        public string TagName
        {
            get { return tag; }
            set { tag = value; }
        }


        /// <summary>
        /// Reports every command routed to this binding as unavailable and marks the query handled,
        /// so no outer binding can enable it.
        /// </summary>
        void CommandBinding_CanExecute(object target, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = false;
            args.Handled = true;
        }
    }
}
