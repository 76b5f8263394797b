// Stand-in for the NinjaTrader 8 platform, a Windows program that can't be had here: the
// types the indicator names, and the platform's run of an indicator over historical bars and
// live ticks. Called members only; drawings are kept per tag instead of rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.Cbi
{
	public enum Priority { High }
}

namespace NinjaTrader.Gui
{
	public enum DashStyleHelper { Dash, DashDot }

	public enum PlotStyle { Line }

	// A plot's pen; the stand-in draws no plots, so it keeps nothing.
	public class Stroke
	{
		public Stroke(Brush brush, float width) { }
	}

	// Colours as text for a saved workspace: a solid colour as #AARRGGBB.
	public static class Serialize
	{
		public static string BrushToString(Brush brush)
		{
			return (brush as SolidColorBrush)?.Color.ToString();
		}

		public static Brush StringToBrush(string text)
		{
			return Brushes.Frozen(uint.Parse(text.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
		}
	}
}

namespace NinjaTrader.Gui.Chart
{
	public enum ScaleJustification { Right }
}

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, DataLoaded, Historical, Realtime }

	public enum Calculate { OnBarClose, OnEachTick, OnPriceChange }

	// Marks a property as a parameter when another script calls the indicator.
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class NinjaScriptPropertyAttribute : Attribute { }

	public record Bar(DateTime Time, double Open, double High, double Low, double Close);

	public record AlertEvent(string Id, Priority Priority, string Message, string Sound, int RearmSeconds);

	// One value per bar, read and written by bars-ago: [0] is the bar being processed, [n] the
	// bar n back. A bar never written reads as the series' empty value.
	public class Series<T>
	{
		private readonly Indicator owner;
		private readonly T empty;
		private readonly List<T> values = new List<T>();

		internal Series(Indicator owner, T empty)
		{
			this.owner = owner;
			this.empty = empty;
			owner.resets.Add(values.Clear);
		}

		public T this[int barsAgo]
		{
			get
			{
				int bar = owner.CurrentBar - barsAgo;
				return bar < values.Count ? values[bar] : empty;
			}
			set
			{
				int bar = owner.CurrentBar - barsAgo;
				while (values.Count <= bar)
					values.Add(empty);
				values[bar] = value;
			}
		}
	}
}

namespace NinjaTrader.NinjaScript.DrawingTools
{
	// A drawing on the indicator's chart, at absolute bar numbers. Brush is the line, arrow or
	// region fill colour; a region also has its two series and the fill opacity.
	public class DrawingObject
	{
		public string Tag, Kind;
		public int StartBar, EndBar;
		public double StartY, EndY;
		public Brush Brush;
		public Series<double> Series1, Series2;
		public int Opacity;
	}

	// Each call keeps one drawing under its tag, replacing an earlier one of the same tag.
	public static class Draw
	{
		public static void Ray(Indicator owner, string tag, bool isAutoScale, int startBarsAgo, double startY,
			int endBarsAgo, double endY, Brush brush, DashStyleHelper dashStyle, int width)
		{
			owner.DrawObjects[tag] = new DrawingObject { Tag = tag, Kind = "ray", StartBar = owner.CurrentBar - startBarsAgo,
				StartY = startY, EndBar = owner.CurrentBar - endBarsAgo, EndY = endY, Brush = brush };
		}

		public static void ArrowUp(Indicator owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
		{
			Arrow(owner, tag, "arrow up", barsAgo, y, brush);
		}

		public static void ArrowDown(Indicator owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
		{
			Arrow(owner, tag, "arrow down", barsAgo, y, brush);
		}

		private static void Arrow(Indicator owner, string tag, string kind, int barsAgo, double y, Brush brush)
		{
			int bar = owner.CurrentBar - barsAgo;
			owner.DrawObjects[tag] = new DrawingObject { Tag = tag, Kind = kind, StartBar = bar, EndBar = bar, StartY = y, EndY = y, Brush = brush };
		}

		// The area between series1 and series2 from startBarsAgo to endBarsAgo.
		public static void Region(Indicator owner, string tag, int startBarsAgo, int endBarsAgo, Series<double> series1,
			Series<double> series2, Brush outlineBrush, Brush areaBrush, int areaOpacity, int displacement)
		{
			owner.DrawObjects[tag] = new DrawingObject { Tag = tag, Kind = "region", StartBar = owner.CurrentBar - startBarsAgo,
				EndBar = owner.CurrentBar - endBarsAgo, Series1 = series1, Series2 = series2, Brush = areaBrush,
				Opacity = areaOpacity };
		}
	}
}

namespace NinjaTrader.NinjaScript.Indicators
{
	// The platform's side of an indicator: its settings, bar series, plots, drawings, output and
	// alerts, and Start, the run over loaded bars and live ticks.
	public abstract class Indicator
	{
		internal readonly List<Action> resets = new List<Action>();

		// Created means SetDefaults, before any setting is applied.
		protected Indicator()
		{
			Open		= new Series<double>(this, double.NaN);
			High		= new Series<double>(this, double.NaN);
			Low			= new Series<double>(this, double.NaN);
			Close		= new Series<double>(this, double.NaN);
			Time		= new Series<DateTime>(this, default);
			BackBrushes	= new Series<Brush>(this, null);
			SetState(State.SetDefaults);
		}

		[XmlIgnore] public State State { get; private set; }
		public Calculate Calculate { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public virtual string DisplayName { get { return Name; } }
		public bool IsOverlay { get; set; }
		public bool DisplayInDataBox { get; set; }
		public bool DrawOnPricePanel { get; set; }
		public bool DrawHorizontalGridLines { get; set; }
		public bool DrawVerticalGridLines { get; set; }
		public bool PaintPriceMarkers { get; set; }
		public ScaleJustification ScaleJustification { get; set; }
		public bool ShowTransparentPlotsInDataBox { get; set; }
		public bool IsAutoScale { get; set; }
		public bool IsSuspendedWhileInactive { get; set; }

		[XmlIgnore] public int CurrentBar { get; private set; } = -1;
		[XmlIgnore] public double TickSize { get; private set; }
		[XmlIgnore] public bool IsFirstTickOfBar { get; private set; }

		[XmlIgnore] public Series<double> Open { get; }
		[XmlIgnore] public Series<double> High { get; }
		[XmlIgnore] public Series<double> Low { get; }
		[XmlIgnore] public Series<double> Close { get; }
		[XmlIgnore] public Series<DateTime> Time { get; }
		[XmlIgnore] public Series<Brush> BackBrushes { get; }
		// One series per AddPlot, in order.
		[XmlIgnore] public List<Series<double>> Values { get; } = new List<Series<double>>();
		[XmlIgnore] public Dictionary<string, DrawingObject> DrawObjects { get; } = new Dictionary<string, DrawingObject>();
		[XmlIgnore] public List<AlertEvent> Alerts { get; } = new List<AlertEvent>();
		// Where Print and Alert write: the platform's output window.
		[XmlIgnore] public TextWriter Output { get; set; } = Console.Out;

		protected virtual void OnStateChange() { }

		protected virtual void OnBarUpdate() { }

		protected void AddPlot(Stroke stroke, PlotStyle plotStyle, string name)
		{
			Values.Add(new Series<double>(this, double.NaN));
		}

		public void Print(string text)
		{
			Output.WriteLine(text);
		}

		public void Alert(string id, Priority priority, string message, string soundLocation, int rearmSeconds, Brush backBrush, Brush foreBrush)
		{
			AlertEvent alert = new AlertEvent(id, priority, message, soundLocation, rearmSeconds);
			Alerts.Add(alert);
			Output.WriteLine(alert);
		}

		public void RemoveDrawObject(string tag)
		{
			DrawObjects.Remove(tag);
		}

		// DataLoaded with the tick size and the bars in place, one OnBarUpdate per historical bar,
		// then Realtime, where the last liveBars bars arrive as ticks. A new start forgets the last.
		public void Start(IReadOnlyList<Bar> bars, double tickSize, int liveBars)
		{
			resets.ForEach(reset => reset());
			DrawObjects.Clear();
			Alerts.Clear();
			CurrentBar = -1;
			TickSize = tickSize;
			SetState(State.DataLoaded);
			SetState(State.Historical);
			int history = bars.Count - liveBars;
			for (int i = 0; i < history; i++)
				RunBar(bars[i], false);
			SetState(State.Realtime);
			for (int i = history; i < bars.Count; i++)
				RunBar(bars[i], true);
		}

		// A bar as its ticks: an up bar open, low, high, close; a down bar open, high, low, close.
		// Live under OnEachTick every tick is an update, under OnPriceChange every tick but one that
		// repeats the last price; otherwise the bar is one update once it is whole.
		private void RunBar(Bar bar, bool live)
		{
			double[] ticks = bar.Close >= bar.Open
				? new[] { bar.Open, bar.Low, bar.High, bar.Close }
				: new[] { bar.Open, bar.High, bar.Low, bar.Close };
			bool perTick = live && Calculate != Calculate.OnBarClose;
			for (int t = 0; t < ticks.Length; t++)
			{
				if (t == 0)
				{
					CurrentBar++;
					Time[0] = bar.Time;
					Open[0] = High[0] = Low[0] = ticks[0];
				}
				High[0]  = Math.Max(High[0], ticks[t]);
				Low[0]   = Math.Min(Low[0], ticks[t]);
				Close[0] = ticks[t];
				IsFirstTickOfBar = t == 0;
				if (perTick && !(Calculate == Calculate.OnPriceChange && t > 0 && ticks[t] == ticks[t - 1]))
					OnBarUpdate();
			}
			IsFirstTickOfBar = true;
			if (!perTick)
				OnBarUpdate();
		}

		private void SetState(State state)
		{
			State = state;
			OnStateChange();
		}
	}
}
