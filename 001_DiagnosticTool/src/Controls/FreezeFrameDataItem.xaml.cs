/*
 * A display control that takes an id, name tag, default unit and vehicle data item once at
 * construction and exposes the first three through read-only properties. Unlike DataItem it takes
 * no window callback and handles no clicks.
 */
using System.Windows.Controls;

namespace Diagnostic_Tool.Controls
{						
	public partial class FreezeFrameDataItem : UserControl				
	{					
		private PRIVIVANVehicle.DataItemBase currentDataItem;
		private int id;					
		private string nameTag;					
		private string defaultUnit;					
								
		public FreezeFrameDataItem(int id, string nametag, string defaultunit, PRIVIVANVehicle.DataItemBase did)				
		{				
			InitializeComponent();			
			//Setup initial state of data item
			this.currentDataItem = did;
			this.id = id;
			this.nameTag = nametag;
			this.defaultUnit = defaultunit;
		}				
				
		public int Id				
		{				
			get {return id;}			
		}				
				
		public string NameTag				
		{				
			get {return nameTag;}			
		}				
				
		public string DefaultUnit				
		{				
			get {return defaultUnit;}			
		}				
	}					
}						
