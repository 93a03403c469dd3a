/*
 * A control whose Description property reads and writes its label's content.
 */
using System.Windows.Controls;

namespace Diagnostic_Tool.Controls
{						
	public partial class VehicleSelected : UserControl				
	{					
		public VehicleSelected()				
		{				
			InitializeComponent();			
		}				
				
		public string Description 				
		{				
			// Throws if the label's content is null.
			get { return label.Content.ToString(); }			
			set { label.Content = value; }			
		}				
	}					
}						
