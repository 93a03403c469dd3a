using System.Windows;
using System.Windows.Controls;

namespace Diagnostic_Tool.Controls
{
    /// <summary>
    /// The title line of a screen.
    /// </summary>
    public partial class ScreenTitle : UserControl
    {
        /// <summary>
        /// The callback copies each new Description into txtTitle. It does not run for the empty
        /// default, so txtTitle keeps its markup text until Description is first set.
        /// </summary>
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            "Description", typeof(string), typeof(ScreenTitle),
            new PropertyMetadata("", (d, e) => ((ScreenTitle)d).txtTitle.Text = (string)e.NewValue));

        public ScreenTitle()
        {
            InitializeComponent();
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }
    }
}
