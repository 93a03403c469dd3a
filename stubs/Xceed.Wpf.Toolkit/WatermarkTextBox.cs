// Stand-in for Xceed.Wpf.Toolkit.WatermarkTextBox (Extended WPF Toolkit, not served): a text box
// that shows its Watermark as a grey hint while it is empty and has no keyboard focus.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
	public class WatermarkTextBox : TextBox
	{
		public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(
			"Watermark", typeof(object), typeof(WatermarkTextBox), new PropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).UpdateHint()));

		private Brush normalBackground;

		public WatermarkTextBox()
		{
			Loaded += (s, e) => UpdateHint();
		}

		public object Watermark
		{
			get { return GetValue(WatermarkProperty); }
			set { SetValue(WatermarkProperty, value); }
		}

		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			UpdateHint();
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			UpdateHint();
		}

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnLostKeyboardFocus(e);
			UpdateHint();
		}

		private void UpdateHint()
		{
			bool showHint = Watermark != null && string.IsNullOrEmpty(Text) && !IsKeyboardFocused;
			if (showHint)
			{
				if (normalBackground == null)
				{
					normalBackground = Background ?? Brushes.White;
				}
				TextBlock hint = new TextBlock
				{
					Text = Watermark.ToString(),
					Foreground = Brushes.Gray,
					Background = normalBackground,
					Padding = new Thickness(2, 0, 0, 0)
				};
				Background = new VisualBrush(hint) { AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center, Stretch = Stretch.None };
			}
			else if (normalBackground != null)
			{
				Background = normalBackground;
				normalBackground = null;
			}
		}
	}
}
