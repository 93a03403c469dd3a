// Stand-in for Xceed.Wpf.Toolkit.IntegerUpDown (Extended WPF Toolkit, not served): a text box that
// accepts whole numbers only, with up and down buttons. Value is null while the box is empty.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
	public class IntegerUpDown : UserControl
	{
		/// <summary>
		/// Value is registered with plain PropertyMetadata, so a binding on it is one-way unless
		/// the binding asks for TwoWay. In the toolkit, Value binds two-way by default.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
			"Value", typeof(int?), typeof(IntegerUpDown),
			new PropertyMetadata(null, OnValueChanged));

		private readonly TextBox text;
		private bool updatingText;

		public IntegerUpDown()
		{
			text = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
			text.PreviewTextInput += (s, e) => e.Handled = !IsIntegerInput(e.Text);
			text.TextChanged += (s, e) => TextToValue();
			text.PreviewKeyDown += (s, e) =>
			{
				if (e.Key == Key.Up) { Step(1); e.Handled = true; }
				else if (e.Key == Key.Down) { Step(-1); e.Handled = true; }
			};
			DataObject.AddPastingHandler(text, (s, e) =>
			{
				string pasted = e.DataObject.GetData(typeof(string)) as string;
				int dummy;
				if (pasted == null || !int.TryParse(pasted, NumberStyles.Integer, CultureInfo.CurrentCulture, out dummy))
				{
					e.CancelCommand();
				}
			});

			RepeatButton up = new RepeatButton { Content = "\u25B2", FontSize = 7, Padding = new Thickness(2, 0, 2, 0) };
			RepeatButton down = new RepeatButton { Content = "\u25BC", FontSize = 7, Padding = new Thickness(2, 0, 2, 0) };
			up.Click += (s, e) => Step(1);
			down.Click += (s, e) => Step(-1);

			Grid buttons = new Grid();
			buttons.RowDefinitions.Add(new RowDefinition());
			buttons.RowDefinitions.Add(new RowDefinition());
			Grid.SetRow(down, 1);
			buttons.Children.Add(up);
			buttons.Children.Add(down);

			Grid root = new Grid();
			root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			Grid.SetColumn(buttons, 1);
			root.Children.Add(text);
			root.Children.Add(buttons);
			Content = root;
		}

		/// <summary>The number in the box, or null when the box is empty.</summary>
		public int? Value
		{
			get { return (int?)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		private static bool IsIntegerInput(string input)
		{
			foreach (char c in input)
			{
				if (!char.IsDigit(c) && c != '-')
				{
					return false;
				}
			}
			return true;
		}

		private void Step(int direction)
		{
			long next = (long)(Value ?? 0) + direction;
			Value = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, next));
		}

		private void TextToValue()
		{
			if (updatingText)
			{
				return;
			}
			int parsed;
			if (string.IsNullOrWhiteSpace(text.Text))
			{
				Value = null;
			}
			else if (int.TryParse(text.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out parsed))
			{
				Value = parsed;
			}
		}

		private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			IntegerUpDown box = (IntegerUpDown)d;
			string shown = e.NewValue == null ? "" : ((int)e.NewValue).ToString(CultureInfo.CurrentCulture);
			if (box.text.Text != shown)
			{
				box.updatingText = true;
				box.text.Text = shown;
				box.text.CaretIndex = shown.Length;
				box.updatingText = false;
			}
		}
	}
}
