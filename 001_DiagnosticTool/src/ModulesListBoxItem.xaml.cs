/*
 * List entry for a module that keeps a file name for lookup and shows a description label.
 */
using System.Windows.Controls;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for ModulesListBoxItem.xaml
    /// </summary>
    public partial class ModulesListBoxItem : UserControl
    {
        string description;
        /// <summary>
        /// ModuleName reads and writes this field, and nothing on screen shows it.
        /// </summary>
        string moduleFilename;
        public ModulesListBoxItem()
        {
            InitializeComponent();
        }
        public string ModuleName
        {
            get { return moduleFilename; }
            set { moduleFilename = value; }
        }
        public string Description
        {
            get { return description; }
            // Setting Description also updates lblDescr, so the label shows the latest value set
            // through this property.
            set 
            {
                description = value;
                this.lblDescr.Content = description;
            }
        }

    }
}
