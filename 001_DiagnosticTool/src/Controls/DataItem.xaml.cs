/*
 * A WPF tile that shows one vehicle data item's value as text and, once a real value is shown,
 * offers two icons that each open a topmost SingleDataItemWindow for that item. A click builds the
 * window, passes it to the callback given at construction, shows it and then collapses the tile.
 * The full-screen icon passes false as the window's second argument and the chart icon passes
 * true. Handlers added through the public event are combined onto the same delegate as the
 * constructor's callback, so every subscriber receives each new window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Diagnostic_Tool.Controls
{						
	public partial class DataItem : UserControl				
	{					
	    /// <summary>
	    /// Invoked on every icon click, so it must be non-null by then or the click throws a
	    /// NullReferenceException.
	    /// </summary>
	    private AddToListOfOpenSingleDataItemWindowsDelegate addToListOfOpenSingleDataItemWindows;					
		/// <summary>
		/// Held as the base type but cast to DataItemDescriptor in both click handlers, so any
		/// other runtime type throws InvalidCastException on click.
		/// </summary>
		private PRIVIVANVehicle.DataItemBase currentDataItem;
		private int id;					
		private string nameTag;					
		private string defaultUnit;					
								
		public DataItem(int id, string nametag, string defaultunit, PRIVIVANVehicle.DataItemBase did, AddToListOfOpenSingleDataItemWindowsDelegate addtolist)				
		{				
			InitializeComponent();			
			//Setup initial state of data item
			this.currentDataItem = did;
			this.id = id;
			this.nameTag = nametag;
			this.defaultUnit = defaultunit;
			this.addToListOfOpenSingleDataItemWindows = addtolist;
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
		
		public event AddToListOfOpenSingleDataItemWindowsDelegate AddToListOfOpenSingleDataItemWindows
		{
			add { this.addToListOfOpenSingleDataItemWindows += value; }
			remove { this.addToListOfOpenSingleDataItemWindows -= value; }
		}
		
		public void SetDataItemText(string value)
		{
			this.dataitemText.Text = value;
			// "Select" counts as no value: for example "12.5" shows both icons, while "", null or
			// "Select" hides them. Hidden keeps their layout space.
			if(value == null || value.Equals("") || value.Equals("Select"))
			{
				fullscreenImage.Visibility = System.Windows.Visibility.Hidden; //Data item has no value
				chartImage.Visibility = System.Windows.Visibility.Hidden;
			}
			else
			{
				fullscreenImage.Visibility = System.Windows.Visibility.Visible; // Data item has a value
				chartImage.Visibility = System.Windows.Visibility.Visible;
			}
		}
		private void fullscreenImage_PreviewMouseLeftButtonDown(object sender, RoutedEventArgs e)
		{
			//Create a single data item window
		    var singleDataItemWindow = new SingleDataItemWindow((PRIVIVANVehicle.DataItemDescriptor)this.currentDataItem, false, App.Instance.ScreenManager.Data_Item_Display_Screen.OpenSingleDataItemWindows);
		    singleDataItemWindow.Topmost = true;
		    this.addToListOfOpenSingleDataItemWindows(singleDataItemWindow);
		    singleDataItemWindow.Show();
		    // Collapsed, unlike Hidden, also frees the tile's layout space.
		    outerPanel.Visibility = Visibility.Collapsed;
			// Marking the press handled stops the matching bubbling MouseLeftButtonDown from
			// firing.
			e.Handled = true;
		}						
				
		private void chartImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)				
		{				
		    // Same sequence as the full-screen handler, but passes true as the second argument.
		    var singleDataItemWindow = new SingleDataItemWindow((PRIVIVANVehicle.DataItemDescriptor)this.currentDataItem, true, App.Instance.ScreenManager.Data_Item_Display_Screen.OpenSingleDataItemWindows);
		    singleDataItemWindow.Topmost = true;
		    this.addToListOfOpenSingleDataItemWindows(singleDataItemWindow);
		    singleDataItemWindow.Show();
		    outerPanel.Visibility = Visibility.Collapsed;
		    e.Handled = true;				
		}				
		
		public delegate void AddToListOfOpenSingleDataItemWindowsDelegate(SingleDataItemWindow singledataitemwindow);
	}					
}						
