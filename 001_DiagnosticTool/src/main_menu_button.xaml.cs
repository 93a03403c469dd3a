using System.Windows;
using System.Windows.Controls;

namespace Diagnostic_Tool
{
	/// <summary>
	/// Interaction logic for main_menu_button.xaml
	/// </summary>
	public partial class MainMenuButton : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Holds no logic; the image and text are set from outside through the named XAML parts.
		/// </summary>
		public MainMenuButton()
		{
			this.InitializeComponent();
		}
	}  //public partial class MainMenuButton : System.Windows.Controls.UserControl

}
