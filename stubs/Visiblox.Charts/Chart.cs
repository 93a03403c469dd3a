// Stand-in for the Visiblox.Charts chart control (a renderer, not served). It keeps the members the
// program calls and draws them plainly: axes, line series (DateTime or numeric X) and column series
// (category X), with per-axis zoom (Scale/Offset) that a ZoomBehaviour lets the mouse wheel change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Visiblox.Charts
{
	/// <summary>Anything a chart can hold as its behaviour.</summary>
	public interface IBehaviour
	{
	}

	/// <summary>Base of the chart behaviours; Tag identifies a behaviour to its owner.</summary>
	public abstract class BehaviourBase : DependencyObject, IBehaviour
	{
		public object Tag { get; set; }
	}

	public class ZoomBehaviour : BehaviourBase
	{
		public bool XZoomEnabled { get; set; } = true;
		public bool YZoomEnabled { get; set; } = true;
		public bool RestrictZoomOutToInitialRange { get; set; } = true;
	}

	/// <summary>
	/// The body is empty, so no trackball follows the mouse here, unlike the Visiblox behaviour of
	/// this name.
	/// </summary>
	public class TrackballBehaviour : BehaviourBase
	{
	}

	/// <summary>Holds several behaviours at once.</summary>
	public class BehaviourManager : BehaviourBase
	{
		public bool AllowMultipleEnabled { get; set; }
		public ObservableCollection<IBehaviour> Behaviours { get; } = new ObservableCollection<IBehaviour>();
	}

	/// <summary>Zoom of one axis: the visible part is 1/Scale of the range, moved by Offset (0..1 of the range).</summary>
	public class Zoom : INotifyPropertyChanged
	{
		private double scale = 1;
		private double offset;

		public event PropertyChangedEventHandler PropertyChanged;

		public double Scale
		{
			get { return scale; }
			set { scale = value <= 0 ? 1 : value; Changed("Scale"); }
		}

		public double Offset
		{
			get { return offset; }
			set { offset = value; Changed("Offset"); }
		}

		private void Changed(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}

	public class Axis
	{
		public Zoom Zoom { get; } = new Zoom();
	}

	public interface IDataPoint
	{
		object X { get; }
		object Y { get; }
	}

	public class DataPoint<TX, TY> : IDataPoint
	{
		public DataPoint(TX x, TY y)
		{
			X = x;
			Y = y;
		}

		public TX X { get; set; }
		public TY Y { get; set; }
		public object Tag { get; set; }

		object IDataPoint.X { get { return X; } }
		object IDataPoint.Y { get { return Y; } }

		public override string ToString()
		{
			return Convert.ToString(Y, CultureInfo.CurrentCulture);
		}
	}

	public interface IDataSeries : IEnumerable, INotifyCollectionChanged
	{
	}

	/// <summary>An ordered list of points; Last is the newest point (for bindings).</summary>
	public class DataSeries<TX, TY> : ObservableCollection<DataPoint<TX, TY>>, IDataSeries
	{
		public DataSeries()
		{
		}

		public DataSeries(string title)
		{
			Title = title;
		}

		public string Title { get; set; }

		public DataPoint<TX, TY> Last
		{
			get { return Count == 0 ? null : this[Count - 1]; }
		}

		public void Add(TX x, TY y)
		{
			Add(new DataPoint<TX, TY>(x, y));
		}

		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			base.OnCollectionChanged(e);
			OnPropertyChanged(new PropertyChangedEventArgs("Last"));
		}
	}

	public abstract class SeriesBase : Control
	{
		private IDataSeries dataSeries;

		internal event EventHandler DataChanged;

		public IDataSeries DataSeries
		{
			get { return dataSeries; }
			set
			{
				if (dataSeries != null) dataSeries.CollectionChanged -= OnData;
				dataSeries = value;
				if (dataSeries != null) dataSeries.CollectionChanged += OnData;
				OnData(this, null);
			}
		}

		/// <summary>
		/// This stub stores this flag but never reads it, so no tooltip appears over a point,
		/// unlike Visiblox, where enabling it shows the point's values on hover.
		/// </summary>
		public bool ToolTipEnabled { get; set; }

		private void OnData(object sender, NotifyCollectionChangedEventArgs e)
		{
			DataChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public class LineSeries : SeriesBase
	{
		private static readonly Brush[] palette = { Brushes.RoyalBlue, Brushes.OrangeRed, Brushes.SeaGreen, Brushes.DarkOrchid, Brushes.Goldenrod, Brushes.Teal, Brushes.Crimson, Brushes.SaddleBrown };
		private static int next;

		public LineSeries()
		{
			LineStroke = palette[next++ % palette.Length];
		}

		public bool ShowLine { get; set; } = true;
		public double LineStrokeThickness { get; set; } = 2;
		public bool ShowPoints { get; set; }
		public double PointSize { get; set; } = 5;
		public Brush LineStroke { get; set; }
	}

	public class ColumnSeries : SeriesBase
	{
		public Brush PointFill { get; set; } = Brushes.SteelBlue;
		public Brush PointStroke { get; set; } = Brushes.Black;
	}

	public class Chart : Control
	{
		public Chart()
		{
			Series = new ObservableCollection<SeriesBase>();
			Series.CollectionChanged += (s, e) =>
			{
				if (e.NewItems != null)
					foreach (SeriesBase sb in e.NewItems) sb.DataChanged += (o, a) => Redraw();
				Redraw();
			};
			XAxis.Zoom.PropertyChanged += (s, e) => Redraw();
			YAxis.Zoom.PropertyChanged += (s, e) => Redraw();
			Background = Brushes.White;
			ClipToBounds = true;
		}

		public ObservableCollection<SeriesBase> Series { get; }
		public Axis XAxis { get; } = new Axis();
		public Axis YAxis { get; } = new Axis();
		/// <summary>
		/// This stub stores the value but never reads it, so no legend is drawn whichever value is
		/// set, while the Visiblox chart shows its legend when this is Visible.
		/// </summary>
		public Visibility LegendVisibility { get; set; } = Visibility.Visible;

		public IBehaviour Behaviour { get; set; }

		private IEnumerable<IBehaviour> AllBehaviours()
		{
			BehaviourManager bm = Behaviour as BehaviourManager;
			return bm != null ? bm.Behaviours : (Behaviour != null ? new[] { Behaviour } : new IBehaviour[0]);
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);
			ZoomBehaviour zoom = AllBehaviours().OfType<ZoomBehaviour>().FirstOrDefault();
			if (zoom == null) return;
			double factor = e.Delta > 0 ? 1.25 : 0.8;
			if (zoom.XZoomEnabled) XAxis.Zoom.Scale = Limit(zoom, XAxis.Zoom.Scale * factor);
			if (zoom.YZoomEnabled) YAxis.Zoom.Scale = Limit(zoom, YAxis.Zoom.Scale * factor);
			e.Handled = true;
		}

		private static double Limit(ZoomBehaviour zoom, double scale)
		{
			return zoom.RestrictZoomOutToInitialRange && scale < 1 ? 1 : scale;
		}

		private void Redraw()
		{
			if (Dispatcher.CheckAccess()) InvalidateVisual();
			else Dispatcher.BeginInvoke(new Action(InvalidateVisual));
		}

		private static double ToNumber(object v)
		{
			if (v is DateTime) return ((DateTime)v).ToOADate();
			try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return double.NaN; }
		}

		/// <summary>
		/// Apart from the series, this stub draws only two axis lines and labels for the lowest and
		/// highest Y values, with no ticks or gridlines and no X labels for line series, far less
		/// than the Visiblox chart renders.
		/// </summary>
		protected override void OnRender(DrawingContext dc)
		{
			base.OnRender(dc);
			Rect area = new Rect(0, 0, ActualWidth, ActualHeight);
			dc.DrawRectangle(Background, null, area);
			const double margin = 40;
			Rect plot = new Rect(margin, 10, Math.Max(1, ActualWidth - margin - 10), Math.Max(1, ActualHeight - margin - 10));
			Pen axisPen = new Pen(Foreground ?? Brushes.Black, 1);
			dc.DrawLine(axisPen, plot.BottomLeft, plot.TopLeft);
			dc.DrawLine(axisPen, plot.BottomLeft, plot.BottomRight);

			List<IDataPoint> all = Series.Where(s => s.DataSeries != null).SelectMany(s => s.DataSeries.Cast<IDataPoint>()).ToList();
			if (all.Count == 0) return;

			double yMin = Math.Min(0, all.Select(p => ToNumber(p.Y)).Where(d => !double.IsNaN(d)).DefaultIfEmpty(0).Min());
			double yMax = all.Select(p => ToNumber(p.Y)).Where(d => !double.IsNaN(d)).DefaultIfEmpty(1).Max();
			if (yMax <= yMin) yMax = yMin + 1;
			Func<double, double, double, Zoom, double> scale = (v, min, max, z) => ((v - min) / (max - min) - z.Offset) * z.Scale;

			Typeface face = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
			double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
			dc.DrawText(new FormattedText(yMax.ToString("G4", CultureInfo.CurrentCulture), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, 10, Brushes.Black, dip), new Point(2, plot.Top));
			dc.DrawText(new FormattedText(yMin.ToString("G4", CultureInfo.CurrentCulture), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, 10, Brushes.Black, dip), new Point(2, plot.Bottom - 12));

			dc.PushClip(new RectangleGeometry(plot));
			foreach (SeriesBase s in Series)
			{
				if (s.DataSeries == null) continue;
				List<IDataPoint> points = s.DataSeries.Cast<IDataPoint>().ToList();
				if (points.Count == 0) continue;
				ColumnSeries columns = s as ColumnSeries;
				if (columns != null)
				{
					double width = plot.Width / points.Count;
					for (int i = 0; i < points.Count; i++)
					{
						double y = ToNumber(points[i].Y);
						if (double.IsNaN(y)) continue;
						double top = plot.Bottom - scale(y, yMin, yMax, YAxis.Zoom) * plot.Height;
						double left = plot.Left + scale(i, 0, points.Count, XAxis.Zoom) * plot.Width;
						dc.DrawRectangle(columns.PointFill, new Pen(columns.PointStroke, 1),
							new Rect(left + width * 0.1, Math.Min(top, plot.Bottom), Math.Max(1, width * 0.8 * XAxis.Zoom.Scale), Math.Abs(plot.Bottom - top)));
						dc.DrawText(new FormattedText(Convert.ToString(points[i].X, CultureInfo.CurrentCulture), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, 9, Brushes.Black, dip),
							new Point(left + width * 0.1, plot.Bottom - 12));
					}
					continue;
				}
				LineSeries line = s as LineSeries;
				if (line == null) continue;
				double xMin = points.Select(p => ToNumber(p.X)).Min();
				double xMax = points.Select(p => ToNumber(p.X)).Max();
				if (xMax <= xMin) xMax = xMin + 1;
				Pen pen = new Pen(line.LineStroke, line.LineStrokeThickness);
				Point? last = null;
				foreach (IDataPoint p in points)
				{
					double y = ToNumber(p.Y);
					if (double.IsNaN(y)) continue;
					Point pt = new Point(plot.Left + scale(ToNumber(p.X), xMin, xMax, XAxis.Zoom) * plot.Width,
						plot.Bottom - scale(y, yMin, yMax, YAxis.Zoom) * plot.Height);
					if (line.ShowLine && last.HasValue) dc.DrawLine(pen, last.Value, pt);
					if (line.ShowPoints) dc.DrawEllipse(line.LineStroke, null, pt, line.PointSize / 2, line.PointSize / 2);
					last = pt;
				}
			}
			dc.Pop();
		}
	}
}
