using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators.DorleBex;
using Xunit;

// Each test runs XTrader through the stand-in platform's run, as the example does. The long
// cases run as built; the short cases run the same bars mirrored (price p becomes 200 - p), so a
// rising long line becomes a falling short line at the mirrored prices.
public class XTraderTests
{
	// Two reversal lows, 98 at bar 2 (close 98.5) and 99.5 at bar 8 (close at bar 7 100.25),
	// anchor the long line on bar 8; bar 9 rises. Base 98 + 0.25 per bar from bar 2, TwoPoint
	// zone edge 98.5 + 0.35 per bar, capped at 1.5 above the base (2 x the wider gap 0.75).
	static readonly double[] Prefix =
	{
		100, 100.5, 99.5, 100.25,   100.25, 100.5, 99, 99.25,   99.25, 99.5, 98, 98.5,
		98.5, 100, 98.25, 99.75,    99.75, 101, 99.5, 100.75,   100.75, 102, 100.5, 101.75,
		101.75, 102, 100.75, 101,   101, 101.25, 99.75, 100.25, 100.25, 101.5, 99.5, 101.25,
		101.25, 102.5, 101, 102.25,
	};

	static List<Bar> Rising(params double[] tail)
	{
		double[] v = Prefix.Concat(tail).ToArray();
		return Enumerable.Range(0, v.Length / 4)
			.Select(i => new Bar(new DateTime(2026, 12, 14, 9, 30, 0).AddMinutes(5 * i), v[4 * i], v[4 * i + 1], v[4 * i + 2], v[4 * i + 3]))
			.ToList();
	}

	static XTrader Run(List<Bar> bars, bool isShort = false, int live = 0, Action<XTrader> set = null, TextWriter output = null)
	{
		XTrader x = new XTrader { Output = output ?? TextWriter.Null };
		set?.Invoke(x);
		x.Start(isShort ? bars.Select(b => new Bar(b.Time, 200 - b.Open, 200 - b.Low, 200 - b.High, 200 - b.Close)).ToList() : bars, 0.25, live);
		return x;
	}

	static double At(XTrader x, Series<double> series, int bar) => series[x.CurrentBar - bar];
	static double P(bool isShort, double price) => isShort ? 200 - price : price;
	static Series<double> Trend(XTrader x, bool isShort) => isShort ? x.ShortTrend : x.LongTrend;
	static string Tag(bool isShort, string longTag) => isShort ? longTag.Replace("XT_L", "XT_S") : longTag;

	// Bar 10 dips to 101.25 inside the zone (top 101.3) and bar 11 turns up: a reversal low in
	// the zone, the long signal at bar 11.
	static List<Bar> SignalBars(params double[] tail) => Rising(new[] { 102.25, 102.5, 101.25, 101.5, 101.5, 102.5, 101.25, 102.25 }.Concat(tail).ToArray());

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void TwoReversalsAnchorTheLineAndAReversalAboveTheZoneReanchorsIt(bool isShort)
	{
		// Bar 10 turns down at 102 and bar 11 up: a reversal low at 102, well above the zone.
		XTrader x = Run(Rising(102.5, 102.75, 102, 102.25, 102.25, 103.25, 102, 103), isShort);

		Assert.Equal(P(isShort, 99.75), At(x, Trend(x, isShort), 9), 6);	// 98 -> 99.5 projected
		Assert.Equal(P(isShort, 103.25), At(x, Trend(x, isShort), 11), 6);	// 99.5 -> 102 projected
		Assert.False(x.DrawObjects.ContainsKey(Tag(isShort, "XT_L1")));
		var ray = x.DrawObjects[Tag(isShort, "XT_L2")];
		Assert.Equal((8, P(isShort, 99.5), 10, P(isShort, 102)), (ray.StartBar, ray.StartY, ray.EndBar, ray.EndY));
		Assert.Equal("ray", x.DrawObjects[Tag(isShort, "XT_LTop2")].Kind);

		// A lower second low anchors nothing while Require Higher Lows is on.
		List<Bar> lower = Rising();
		lower[8] = lower[8] with { Low = 97.5 };
		x = Run(lower, isShort);
		Assert.True(double.IsNaN(At(x, Trend(x, isShort), 9)));
		Assert.Empty(x.DrawObjects);
		x = Run(lower, isShort, set: s => s.RequireValidSlope = false);
		Assert.Equal(P(isShort, 97.5 - 0.5 / 6), At(x, Trend(x, isShort), 9), 6);
	}

	[Fact]
	public void ZoneEdgeFollowsItsModeAndCapsAndNeverCrossesTheBase()
	{
		// Anchor gaps 1.25 (close 99.25 at bar 2) and 0.25 (close 99.75 at bar 7): the TwoPoint
		// edge rises 0.1 per bar against the base's 0.25 and meets it before bar 11.
		List<Bar> bars = Rising(102.25, 103.5, 102, 103.25, 103.25, 104.5, 103, 104.25);
		bars[2] = bars[2] with { Open = 99.75, High = 99.75, Close = 99.25 };
		bars[7] = bars[7] with { Close = 99.75 };
		double Top(Action<XTrader> set, int bar = 9) { XTrader z = Run(bars, set: set); return At(z, z.LongZoneTopPlot, bar); }

		Assert.Equal(99.95, Top(null), 6);
		Assert.Equal(100.25, Top(null, 11), 6);	// the edge 100.15 is held at the base
		Assert.Equal(101, Top(s => s.ZoneMode = XTraderZoneMode.Parallel), 6);
		Assert.Equal(101.5, Top(s => { s.ZoneMode = XTraderZoneMode.Parallel; s.ZoneExtraTicks = 2; }), 6);
		Assert.Equal(100.375, Top(s => { s.ZoneMode = XTraderZoneMode.Parallel; s.ZoneMaxGrowth = 0.5; s.ZoneMaxTicks = 4; }), 6);
		Assert.Equal(100.25, Top(s => { s.ZoneMode = XTraderZoneMode.Parallel; s.ZoneMaxGrowth = 0; s.ZoneMaxTicks = 2; }), 6);

		XTrader x = Run(bars);
		var region = x.DrawObjects["XT_LZ1"];
		Assert.Equal((8, 11, 20), (region.StartBar, region.EndBar, region.Opacity));
		Assert.Same(x.LongTrend, region.Series1);
		Assert.Same(x.LongZoneTopPlot, region.Series2);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void AReversalInTheZoneSignalsWithArrowAndShading(bool isShort)
	{
		XTrader x = Run(SignalBars(), isShort);

		Assert.Equal(isShort ? -1 : 1, At(x, x.Signal, 11));
		Assert.Equal(0, At(x, x.Signal, 10));
		var arrow = x.DrawObjects[Tag(isShort, "XT_LS11")];
		Assert.Equal((isShort ? "arrow down" : "arrow up", 11, P(isShort, 100.25)), (arrow.Kind, arrow.StartBar, arrow.StartY));
		var back = (SolidColorBrush)x.BackBrushes[x.CurrentBar - 11];
		Assert.Equal((isShort ? Brushes.DarkOrange : Brushes.SteelBlue).Color, back.Color);
		Assert.Equal(0.2, back.Opacity, 6);
		Assert.Null(x.BackBrushes[x.CurrentBar - 10]);
	}

	[Fact]
	public void TouchRulesDecideTheSignal()
	{
		double Signal(List<Bar> bars, Action<XTrader> set = null, int bar = 11) { XTrader x = Run(bars, set: set); return At(x, x.Signal, bar); }

		// Signal Valid Anywhere In Zone off: the low must reach the base line (100.25), not the zone.
		Assert.Equal(0, Signal(SignalBars(), s => s.TouchZoneCounts = false));

		// A touch at bar 10, then a reversal low at 102.25 just above the zone (102 at bar 12):
		// the earlier touch still counts within Signal Max Distance.
		List<Bar> latched = SignalBars();
		latched[11] = new Bar(latched[11].Time, 102.75, 103, 102.25, 102.5);
		latched.Add(new Bar(latched[11].Time.AddMinutes(5), 102.5, 103.5, 102.5, 103.25));
		Assert.Equal(1, Signal(latched, bar: 12));
		Assert.Equal(0, Signal(latched, s => s.SignalMaxDistanceTicks = 1, 12));

		// A reversal low at 101.75, 0.1 above the zone top: one tick of Touch Tolerance reaches it.
		List<Bar> near = Rising(102.25, 102.5, 101.75, 102, 102, 103, 101.75, 102.75);
		Assert.Equal(0, Signal(near));
		Assert.Equal(1, Signal(near, s => s.TouchToleranceTicks = 1));

		// A wick to 99.5, 0.75 under the base line, and an up bar that gaps over the zone: a sweep
		// that signals unless Max Wick Pierce is set, when it breaks the line instead.
		List<Bar> pierce = Rising(102.25, 102.5, 99.5, 100.5, 101.75, 102.5, 101.75, 102.25);
		Assert.Equal(1, Signal(pierce));
		XTrader deep = Run(pierce, set: s => s.PierceToleranceTicks = 1);
		Assert.Equal(0, At(deep, deep.Signal, 11));
		Assert.True(double.IsNaN(At(deep, deep.LongTrend, 11)));
	}

	[Fact]
	public void ACloseThroughTheBaseLineBreaksTheLine()
	{
		// Bar 10 closes at 99.75, under the base line at 100.
		List<Bar> bars = Rising(102.25, 102.5, 99.5, 99.75);
		XTrader x = Run(bars);
		Assert.True(double.IsNaN(At(x, x.LongTrend, 10)));
		Assert.Empty(x.DrawObjects);

		x = Run(bars, set: s => s.BreakToleranceTicks = 2);
		Assert.Equal(100, At(x, x.LongTrend, 10), 6);
		x = Run(bars, set: s => s.BreakOnClose = false);
		Assert.Equal(100, At(x, x.LongTrend, 10), 6);
		x = Run(bars, set: s => s.KeepHistoricalLines = true);
		Assert.True(double.IsNaN(At(x, x.LongTrend, 10)));
		Assert.Equal(new[] { "XT_L1", "XT_LTop1", "XT_LZ1" }, x.DrawObjects.Keys.OrderBy(k => k));

		// A reversal low in the zone whose up bar still closes under the line: broken, no signal,
		// with Break On Close off as well.
		x = Run(Rising(102.25, 102.5, 99, 99.25, 99.25, 100, 99, 99.75), set: s => s.BreakOnClose = false);
		Assert.Equal(100, At(x, x.LongTrend, 10), 6);
		Assert.Equal(0, At(x, x.Signal, 11));
		Assert.True(double.IsNaN(At(x, x.LongTrend, 11)));
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void LiveTicksJudgeABarOnTheNextBarsFirstTick(bool isShort)
	{
		void Tick(XTrader s) => s.Calculate = Calculate.OnEachTick;
		XTrader forming = Run(SignalBars(), isShort, 3, Tick);
		Assert.Equal(0, At(forming, forming.Signal, 11));

		XTrader x = Run(SignalBars(102.25, 103, 102, 102.75), isShort, 3, Tick);
		Assert.Equal(isShort ? -1 : 1, At(x, x.Signal, 11));
		Assert.Equal(P(isShort, 100.25), At(forming, Trend(forming, isShort), 11), 6);
		Assert.Equal(P(isShort, 100.5), At(x, Trend(x, isShort), 12), 6);
	}

	[Fact]
	public void AlertsComeFromLiveSignalsAndPrintsOnlyWithDebugPrints()
	{
		XTrader x = Run(SignalBars(), live: 1, set: s => s.EnableAlerts = true);
		AlertEvent alert = Assert.Single(x.Alerts);
		Assert.Equal(("XT_L11", "Alert1.wav", 10), (alert.Id, alert.Sound, alert.RearmSeconds));
		Assert.Empty(Run(SignalBars(), set: s => s.EnableAlerts = true).Alerts);

		StringWriter output = new StringWriter();
		Run(SignalBars(), set: s => s.DebugPrints = true, output: output);
		Assert.Contains("LONG SIGNAL pivotLow=101.25", output.ToString());
		output = new StringWriter();
		Run(SignalBars(), output: output);
		Assert.Equal("", output.ToString());
	}

	[Fact]
	public void ColoursSurviveAWorkspaceSaveAndReload()
	{
		XTrader saved = new XTrader
		{
			LongLineBrushSerializable = "#FF0000FF", LongZoneBrushSerializable = "#8000FF00",
			ShortLineBrushSerializable = "#FFFF0000", ShortZoneBrushSerializable = "#40123456",
		};
		XmlSerializer serializer = new XmlSerializer(typeof(XTrader));
		StringWriter xml = new StringWriter();
		serializer.Serialize(xml, saved);
		XTrader loaded = (XTrader)serializer.Deserialize(new StringReader(xml.ToString()));

		Assert.Equal(
			new[] { "#FF0000FF", "#8000FF00", "#FFFF0000", "#40123456" },
			new[] { loaded.LongLineBrush, loaded.LongZoneBrush, loaded.ShortLineBrush, loaded.ShortZoneBrush }.Select(b => ((SolidColorBrush)b).Color.ToString()));
	}

	[Fact]
	public void StartingAgainGivesTheSameChart()
	{
		List<Bar> bars = SignalBars(102.25, 103, 102, 102.75);
		XTrader x = Run(bars);
		string Chart() => string.Join(";", Enumerable.Range(0, x.CurrentBar + 1).Select(b => $"{At(x, x.Signal, b)} {At(x, x.LongTrend, b)} {At(x, x.LongZoneTopPlot, b)}"))
			+ string.Join(";", x.DrawObjects.Values.Select(d => $"{d.Tag} {d.StartBar} {d.EndBar} {d.StartY} {d.EndY}"));
		string first = Chart();

		x.Start(bars, 0.25, 0);
		Assert.Equal(first, Chart());
	}
}
