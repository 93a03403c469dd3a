// Stand-in for Xceed.Wpf.Toolkit.WatermarkTextBox (Extended WPF Toolkit, not served). The program
// sets no Watermark on it, so it is used as a plain text box.
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
	public class WatermarkTextBox : TextBox
	{
	}
}
