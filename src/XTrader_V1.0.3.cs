#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

public enum XTraderZoneMode
{
	Parallel,	// constant-width BAND offset from the base line
	TwoPoint	// the band edge is its OWN trend line, projected through the two reversal
				// closes - independent slope, edge can even run parallel to the base
}

namespace NinjaTrader.NinjaScript.Indicators.DorleBex
{
	// ==================================================================================
	//  XTrader
	//
	//  WHAT THIS DOES
	//    Connects every reversal pivot to the one before it into a rising LONG line and
	//    a falling SHORT line. Long = a chain of higher lows, short = a chain of lower
	//    highs.
	//
	//    The line does not end at the last pivot: it projects forward, and beside the base
	//    line sits a BUFFER ZONE built from the closes at the reversals. A pivot that
	//    reaches the zone and reverses gives a signal; a close through the base line
	//    breaks the trend.
	//
	//    Everything is measured in PRICE space against actual bar values, so a touch, a
	//    break and the zone all compare against ONE line.
	// ==================================================================================
	public class XTrader : Indicator
	{
		// Version and author text
		// Shown in the indicator's properties under "00. Indicator Info"
		private const string VERSION_STRING = "V1.0.3 | October 2026";
		private const string AUTHOR_STRING  = "Sample Author";

		// Keep the panel label stable across a parameter change.
		public override string DisplayName
		{
			// During SetDefaults this returns Name, so the indicator list shows the plain name;
			// afterwards the fixed label keeps parameter values out of the panel caption.
			get { return State == State.SetDefaults ? Name : "XTrader"; }
		}

		// --- anchor pivots -------------------------------------------------------------
		private class XPivot
		{
			/// <summary>
			/// Bar and Price are the swing extreme. BufBar is the last bar of the old direction and
			/// Buffer is its close, clamped to the extreme. Confirm is the bar whose opposite
			/// direction confirmed the pivot.
			/// </summary>
			public int	Bar;	// the pivot itself
			public double Price;
			public int	BufBar;	// where this line's buffer value was read from
			public double Buffer;
			public int	Confirm;
		}

		// Rolling lists of confirmed reversal pivots, indexed from 0. floor* remembers how
		// many entries have already been considered, so nothing is re-anchored from the
		// same pair twice.
		private List<XPivot> lowPivots  = new List<XPivot>();
		private List<XPivot> highPivots = new List<XPivot>();

		// Current anchors. A=older, B=newer.
		private XPivot longA, longB, shortA, shortB;
		/// <summary>
		/// longStart is the bar where the current pair was anchored, or -1 when there is none;
		/// PaintZones starts the region there.
		/// </summary>
		private int longStart, shortStart;
		private int longFloor, shortFloor;

		// Once a bar has come within reach of the ZONE the pair is latched, so the
		// reversal that confirms a few bars later can still cash the signal in.
		private bool longTouched, shortTouched;

		// Sequence numbers for unique object tags
		private int longSeq, shortSeq;
		/// <summary>
		/// A tag is null when there is no drawing of that kind to remove. RetireLong/RetireShort
		/// rely on this.
		/// </summary>
		private string longTag, longTopTag, longZoneTag;
		private string shortTag, shortTopTag, shortZoneTag;

		/// <summary>
		/// Only ever 0 before the first non-flat bar; flat bars never overwrite it, so a doji
		/// between a down bar and an up bar does not break the flip.
		/// </summary>
		private int	lastDir;	// direction of the bar by the time it closed
		private int	lastDirBar;

		// tick settings converted to price once, so nothing is recalculated every bar
		private double touchTol, breakTol, zonePad, zoneMaxAbs, pierceTol, signalMaxDist;

		// back brushes, built once in DataLoaded rather than on every signal
		private Brush longBackBrush, shortBackBrush;
		// ===========================================
		// OnStateChange
		// ===========================================
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				// Indicator Info Descriptions
				// This will be shown on the Indicator Information Tab under the name of the indicator
				Description									= @"Reversal-pivot trend lines with a close-based buffer zone.
⚡ Automate this Indicator with Predator X:   https://automation.example/
🎁 Compare Prop firms and enter giveaways:   https://propfirms.example/ \n(Helps support Free Projects like this indicator)";
				Name										= "XTrader";

				// OnBarClose: pivots and signals are read from the bar that just closed.
				// Any other mode reads the last closed bar one back and keeps the plots
				// live on the forming bar.
				Calculate									= Calculate.OnBarClose;
				IsOverlay									= true;
				DisplayInDataBox							= true;
				DrawOnPricePanel							= true;
				DrawHorizontalGridLines						= true;
				DrawVerticalGridLines						= true;
				PaintPriceMarkers							= true;
				ScaleJustification							= ScaleJustification.Right;
				ShowTransparentPlotsInDataBox				= true;
				IsAutoScale									= false;
				IsSuspendedWhileInactive					= false;

				// 1. Display
				ShowLines									= true;
				ShowZone									= true;
				ShowArrows									= true;
				KeepHistoricalLines							= false;
				RequireValidSlope							= true;
				BreakOnClose								= true;
				TouchZoneCounts								= true;
				
                // Zone
				ZoneMode									= XTraderZoneMode.TwoPoint;
				ZoneExtraTicks								= 0;
				ZoneMaxGrowth								= 2.0;
				ZoneMaxTicks								= 0;

                // Rules (how many ticks of tolerance count as a touch, a pierce or a break)
				TouchToleranceTicks							= 0;
				PierceToleranceTicks						= 0;   // 0 = no limit
				SignalMaxDistanceTicks						= 32;
				BreakToleranceTicks							= 0;

                // Colors
				ArrowOffsetTicks							= 4;
				LineWidth									= 2;
				ZoneOpacity									= 20;
				LongLineBrush								= Brushes.SteelBlue;
				ShortLineBrush								= Brushes.DarkOrange;
				LongZoneBrush								= Brushes.SteelBlue;
				ShortZoneBrush								= Brushes.DarkOrange;
				UseBackBrush								= true;
				BackBrushOpacity							= 20;

                // Alerts
				EnableAlerts								= false;
				AlertSound									= "Alert1.wav";
				DebugPrints									= false;

                // Predator X / Auto Trader plots
                AddPlot(new Stroke(Brushes.Transparent, 1), PlotStyle.Line, "Signal");
                AddPlot(new Stroke(Brushes.Transparent, 1), PlotStyle.Line, "LongTrend");
                AddPlot(new Stroke(Brushes.Transparent, 1), PlotStyle.Line, "LongZoneTop");
                AddPlot(new Stroke(Brushes.Transparent, 1), PlotStyle.Line, "ShortTrend");
                AddPlot(new Stroke(Brushes.Transparent, 1), PlotStyle.Line, "ShortZoneBottom");
                
			}
			else if (State == State.DataLoaded)
			{
				// Start from an empty state. A reloaded indicator must not inherit pivots
				// or anchors from the run before it.
				lowPivots.Clear();
				highPivots.Clear();
				longA = longB = shortA = shortB = null;
				longFloor = shortFloor = 0;
				longStart = shortStart = -1;
				longTouched = shortTouched = false;
				longSeq = shortSeq = 0;
				longTag = longTopTag = longZoneTag = null;
				shortTag = shortTopTag = shortZoneTag = null;
				
				// No bar direction recorded yet.
				lastDir	   = 0;
				lastDirBar = -1;

				// converted once here instead of running a multiply on every bar
				touchTol     = TouchToleranceTicks    * TickSize;
				breakTol     = BreakToleranceTicks    * TickSize;
				zonePad      = ZoneExtraTicks         * TickSize;
				zoneMaxAbs   = ZoneMaxTicks           * TickSize;
				pierceTol    = PierceToleranceTicks   * TickSize;
				signalMaxDist = SignalMaxDistanceTicks * TickSize;

				// The back brush is built ONCE, with an explicit opacity, and reused.
				longBackBrush  = MakeBackBrush(LongLineBrush);
				shortBackBrush = MakeBackBrush(ShortLineBrush);
			}
		}

		// ===========================================
		// OnBarUpdate
		// ===========================================

		protected override void OnBarUpdate()
		{
			// A pivot needs a previous direction and a closed bar before it, so the first two bars
			// are skipped.
			if (CurrentBar < 2)
				return;

			// True only under OnBarClose. Then the bar being processed has already closed, so closedAgo
			// is 0 and there is no forming bar to keep live.
			bool onBarClose = Calculate == Calculate.OnBarClose;

			// Set on the forming bar - keep priced plots live, nothing else changes
			if (!onBarClose && !IsFirstTickOfBar)
			{
				// Intra-bar ticks under other Calculate modes only re-project the lines onto the
				// forming bar; pivots and latches change once per bar, on its first tick.
				SyncLivePlots();
				return;
			}

			// Every pivot, reversal and break is READ from bars that are closed. Outside
			// OnBarClose the forming bar must therefore never be the anchor itself.
			int closedAgo = onBarClose ? 0 : 1;     // newest CLOSED bar
			// Absolute index of the closed bar. Pivots, anchors and line projections all use
			// absolute indexes, while series reads use the bars-ago offset closedAgo.
			int bar  = CurrentBar - closedAgo;
			if (bar < 1)
				return;

			// The signal plot is cleared for this bar before any rule below can set it to +1 or
			// -1, so a stale value never survives a recalculated bar.
			Values[0][0] = 0.0;
			if (closedAgo > 0)
				Values[0][closedAgo] = 0.0;

			// --- Direction of the bar itself ------------------------------------
			int dir = BarDir(closedAgo);

			// --- Confirmed pivot: a flip that has itself CLOSED -----------------
			XPivot pivotL = null, pivotH = null;
			// A pivot needs a real flip from the previous non-flat bar. Example: a down bar, then
			// a doji, then an up bar gives a low pivot, and the scan range covers the doji.
			if (dir != 0 && lastDir != 0 && lastDirBar >= 0)
			{
				// The scan runs from the last bar of the old direction through the flip bar, so
				// the extreme can sit on either of them.
				if (lastDir == -1 && dir == 1) pivotL = MakePivot(lastDirBar, bar, isLow: true);
				else if (lastDir == 1 && dir == -1) pivotH = MakePivot(lastDirBar, bar, isLow: false);
			}

			// --- Did price come back to the zone? -------------------------------
			// This is the SIGNAL gate: the reversal only cashes in when the line was
			// reachable. Measured in price.
			//
			// A close beyond the base line, a wick pierced too deep, or a bar beyond
			// Signal Max Distance clears the latch.
			if (longA != null && longB != null)
			{
				// The latch is updated with this bar before the pivot is judged below, so the flip
				// bar itself can supply the touch. Order matters: a close through the line wins
				// over a touch, and a deep pierce wins over a touch. A low between touch level +
				// touchTol and + signalMaxDist leaves the latch as it was.
				if (Close[closedAgo] < LongBaseLine(bar) - breakTol) longTouched = false; // closed through the base line
				else if (pierceTol > 0 && Low[closedAgo] < LongBaseLine(bar) - pierceTol) longTouched = false;	// pierced too deep
				else if (Low[closedAgo] <= LongTouchLevel(bar) + touchTol)	longTouched = true;					// reaching zone, or a wick pass through the band
				else if (signalMaxDist > 0 && Low[closedAgo] > LongTouchLevel(bar) + signalMaxDist) longTouched = false;
				// ^ too far from the zone, revoke the latch
			}
			if (shortA != null && shortB != null)
			{
				if (Close[closedAgo] > ShortBaseLine(bar) + breakTol) shortTouched = false;
				else if (pierceTol > 0 && High[closedAgo] > ShortBaseLine(bar) + pierceTol) shortTouched = false;
				else if (High[closedAgo] >= ShortTouchLevel(bar) - touchTol) shortTouched = true;
				else if (signalMaxDist > 0 && High[closedAgo] < ShortTouchLevel(bar) - signalMaxDist) shortTouched = false;
			}

			// --- React to the confirmed pivot against the current lines ---------
			if (pivotL != null)
				HandleLowPivot(pivotL, closedAgo, bar);
			else if (longA != null && longB != null && BreakOnClose)
			{
				// No pivot this bar, but the bar still gets the last word: a close
				// through the BASE line kills the trend.
				double lv = LongBaseLine(bar);
				// Reached only when no low pivot formed this bar; HandleLowPivot makes its own
				// close check whether or not BreakOnClose is set.
				if (Close[closedAgo] < lv - breakTol)
				{
					if (DebugPrints)
						Print(string.Format("[XTRADER] {0} LONG line broken by close {1} < {2}", Time[closedAgo], Close[closedAgo], lv));
					// The floor moves past every pivot recorded so far, so the next line needs two
					// fresh pivots.
					BreakLong(lowPivots.Count);
				}
			}

			if (pivotH != null)
				HandleHighPivot(pivotH, closedAgo, bar);
			else if (shortA != null && shortB != null && BreakOnClose)
			{
				double sv = ShortBaseLine(bar);
				if (Close[closedAgo] > sv + breakTol)
				{
					if (DebugPrints)
						Print(string.Format("[XTRADER] {0} SHORT line broken by close {1} > {2}", Time[closedAgo], Close[closedAgo], sv));
					BreakShort(highPivots.Count);
				}
			}

			// --- Remember this bar's direction ----------------------------------
			// Only now - the comparison above needed the PREVIOUS bar's direction.
			if (dir != 0) { lastDir = dir; lastDirBar = bar; }

			// --- Publish what is drawn
			PublishPlots(closedAgo, bar);
			// Must follow PublishPlots: the region is filled between Values[1]/[2] and [3]/[4] as
			// just written.
			PaintZones(closedAgo);

			// The closed bar was written at offset 1; this also projects the lines onto the
			// forming bar at offset 0.
			if (closedAgo == 1)
				SyncLivePlots();
		}
		
		// ===========================================
		// HandleLowPivot - price-space LONG line
		// ===========================================
		private void HandleLowPivot(XPivot p, int o, int bar)
		{
			// Added before anchoring so TryAnchorLong can pair it with the previous pivot.
			lowPivots.Add(p);

			if (longA == null || longB == null)
			{
				TryAnchorLong(bar);
				return;
			}

			double baseL = LongBaseLine(bar);
			double zoneL = LongTouchLevel(bar);		// base line OR the zone top, whichever this rule uses

			// A wick through the base line deeper than the pierce tolerance is a sweep,
			// not a touch.
			bool pierced  = pierceTol > 0 && p.Price < baseL - pierceTol;
			// With pierceTol 0 no wick depth disqualifies a touch. Example: zone top 100.00,
			// touchTol 2 ticks of 0.25, pivot low 100.50 still touches.
			bool touching = p.Price <= zoneL + touchTol && !pierced;

			// An earlier touch still counts while the reversal formed near enough to the zone.
			bool nearZone = signalMaxDist <= 0 || p.Price <= zoneL + signalMaxDist;
			// A signal needs either a direct touch by the pivot or an earlier latched touch with
			// the pivot still within Signal Max Distance.
			bool zoneHeld = touching || (longTouched && nearZone);
			// This uses the close of the flip bar, not the pivot bar, and applies even when
			// BreakOnClose is off. Checking it first means a pivot that touches but closes through
			// the line gives no signal.
			bool closedBelow = Close[o] < baseL - breakTol;

			if (DebugPrints)
				Print(string.Format("[XTRADER] {0} LONG PIVOT low={1} zoneTop={2} base={3} close={4} | latched={5} inBand={6} nearZone={7} tooDeep={8} closedBelow={9}",
					Time[o], p.Price, zoneL, baseL, Close[o], longTouched, touching, nearZone, pierced, closedBelow));

			// a close beyond the base line breaks the trend regardless
			if (closedBelow)
			{
				if (DebugPrints)
					Print(string.Format("[XTRADER] {0} LONG BROKEN pivotLow={1} close={2} baseLine={3}",
						Time[o], p.Price, Close[o], baseL));
				// The floor stops one short of the new pivot, so that pivot stays available as the
				// older end when the next low pivot arrives.
				BreakLong(lowPivots.Count - 1);
				TryAnchorLong(bar);	// the pivot that did the breaking may still anchor the next line
				return;
			}

			if (zoneHeld)
			{
				FireLongSignal(o, bar, p, baseL, zoneL);
				// A signal keeps the anchors: the pivot is stored, but the line keeps projecting
				// from the same pair.
				longTouched = false;	// consumed - price has to return before it can qualify again
			}
			else if (pierced || (RequireValidSlope && p.Price < longB.Price - breakTol))
			{
				// Did NOT reach the zone and pierced too deep or broke the slope -> structure is broken
				if (DebugPrints)
					Print(string.Format("[XTRADER] {0} LONG BROKEN by pivot pivotLow={1} baseLine={2} prevPivot={3} pierced={4} badSlope={5}",
						Time[o], p.Price, baseL, longB.Price, pierced, RequireValidSlope && p.Price < longB.Price - breakTol));
				// A lower low than B, beyond breakTol, is only a break while RequireValidSlope is
				// on; with it off such a pivot falls through and re-anchors a falling line.
				BreakLong(lowPivots.Count - 1);
				TryAnchorLong(bar);
			}
			else
			{
				// Reversal formed well above the line -> price never came back for the
				// zone, so its signal cannot count. Re-anchor with this pivot as the
				// newest end.
				if (DebugPrints)
					Print(string.Format("[XTRADER] {0} LONG RE-ANCHOR (no touch) pivotLow={1} zoneTop={2} baseLine={3}",
						Time[o], p.Price, zoneL, baseL));
				// Retire before the tags are replaced, and bump longSeq so the new drawings never
				// reuse a tag still held by a kept historical line.
				RetireLong();
				longA     = longB;
				longB     = p;
				longSeq++;
				longStart = bar;
				DrawLong();
				longTouched = false;
			}
		}

		// ===========================================
		// HandleHighPivot - price-space SHORT line
		// ===========================================
		private void HandleHighPivot(XPivot p, int o, int bar)
		{
			highPivots.Add(p);

			if (shortA == null || shortB == null)
			{
				TryAnchorShort(bar);
				return;
			}

			double baseS = ShortBaseLine(bar);
			double zoneS = ShortTouchLevel(bar);

			// A wick through the base line deeper than the pierce tolerance is a sweep,
			// not a touch.
			bool pierced  = pierceTol > 0 && p.Price > baseS + pierceTol;
			bool touching = p.Price >= zoneS - touchTol && !pierced;

			// An earlier touch still counts while the reversal formed near enough to the zone.
			bool nearZone = signalMaxDist <= 0 || p.Price >= zoneS - signalMaxDist;
			bool zoneHeld = touching || (shortTouched && nearZone);
			bool closedAbove = Close[o] > baseS + breakTol;

			if (DebugPrints)
				Print(string.Format("[XTRADER] {0} SHORT PIVOT high={1} zoneBot={2} base={3} close={4} | latched={5} inBand={6} nearZone={7} tooDeep={8} closedAbove={9}",
					Time[o], p.Price, zoneS, baseS, Close[o], shortTouched, touching, nearZone, pierced, closedAbove));

			// trend breakage / reset logic
			if (closedAbove)
			{
				if (DebugPrints)
					Print(string.Format("[XTRADER] {0} SHORT BROKEN pivotHigh={1} close={2} baseLine={3}",
						Time[o], p.Price, Close[o], baseS));
				BreakShort(highPivots.Count - 1);
				TryAnchorShort(bar);
			}
			else if (zoneHeld)
			{
				FireShortSignal(o, bar, p, baseS, zoneS);
				shortTouched = false;
			}
			else if (pierced || (RequireValidSlope && p.Price > shortB.Price + breakTol))
			{
				if (DebugPrints)
					Print(string.Format("[XTRADER] {0} SHORT BROKEN by pivot pivotHigh={1} baseLine={2} prevPivot={3} pierced={4} badSlope={5}",
						Time[o], p.Price, baseS, shortB.Price, pierced, RequireValidSlope && p.Price > shortB.Price + breakTol));
				BreakShort(highPivots.Count - 1);
				TryAnchorShort(bar);
			}
			else
			{
				if (DebugPrints)
					Print(string.Format("[XTRADER] {0} SHORT RE-ANCHOR (no touch) pivotHigh={1} zoneBottom={2} baseLine={3}",
						Time[o], p.Price, zoneS, baseS));
				RetireShort();
				shortA     = shortB;
				shortB     = p;
				shortSeq++;
				shortStart = bar;
				DrawShort();
				shortTouched = false;
			}
		}

		// ===========================================
		// Anchor search: the two NEWEST reversal pivots past the floor
		// ===========================================

		private void TryAnchorLong(int bar)
		{
			int count = lowPivots.Count;
			// Two pivots past the floor are needed. Example: floor 3 and count 4 leaves one, so
			// nothing is anchored.
			if (count - longFloor < 2)
				return;

			// Only the newest pair is tried; older pivots past the floor are never paired with
			// each other.
			XPivot a  = lowPivots[count - 2];	// A = older
			XPivot b = lowPivots[count - 1];	// B = newer, the one that would close the reversal

			// A B below A can never form a rising line.
			if (RequireValidSlope && b.Price < a.Price - breakTol)
			{
				// The older pivot can never start a line -> skip it
				longFloor = count - 1;
				return;
			}

			// Anchoring resets the latch, so a touch of the previous line cannot cash in on this
			// one.
			longA		= a;
			longB		= b;
			longSeq++;
			longStart	= bar;
			longTouched	= false;
			DrawLong();

			if (DebugPrints)
				Print(string.Format("[XTRADER] LONG ANCHORED lows {0} / {1}  closes {2} / {3}  bandCap={4}",
					a.Price, b.Price, a.Buffer, b.Buffer, ZoneLimit(a, b, true)));
		}

		private void TryAnchorShort(int bar)
		{
			int count = highPivots.Count;
			if (count - shortFloor < 2)
				return;

			XPivot a  = highPivots[count - 2];
			XPivot b = highPivots[count - 1];

			if (RequireValidSlope && b.Price > a.Price + breakTol)
			{
				shortFloor = count - 1;
				return;
			}

			shortA		= a;
			shortB		= b;
			shortSeq++;
			shortStart	= bar;
			shortTouched= false;
			DrawShort();

			if (DebugPrints)
				Print(string.Format("[XTRADER] SHORT ANCHORED highs {0} / {1}  closes {2} / {3}  bandCap={4}",
					a.Price, b.Price, a.Buffer, b.Buffer, ZoneLimit(a, b, false)));
		}

		// Retire the current long line and walk the search past every pivot that has
		// now been confirmed, so no TryAnchorLong call moves the pair backwards.
		private void BreakLong(int floor)
		{
			// Drawings are removed or detached while the tags still point at this line's objects.
			RetireLong();
			longA = longB = null;
			longStart = -1;
			longFloor = floor;
			longTouched = false;
		}

		private void BreakShort(int floor)
		{
			RetireShort();
			shortA = shortB = null;
			shortStart = -1;
			shortFloor = floor;
			shortTouched = false;
		}

		// ===========================================
		// Signals
		// ===========================================

		private void FireLongSignal(int o, int bar, XPivot p, double lv, double touchAt)
		{
			// The arrow sits at the closed bar, not at the pivot bar, which can be one bar
			// earlier.
			double arrowY = Low[o] - ArrowOffsetTicks * TickSize;

			// Signal plot: +1 long, -1 short, 0 otherwise, written at the closed bar.
			Values[0][o] = 1;
			if (ShowArrows)
				Draw.ArrowUp(this, "XT_LS" + bar, false, o, arrowY, LongLineBrush);

			if (UseBackBrush && longBackBrush != null)
				BackBrushes[o] = longBackBrush;

			// Realtime only, so loading history never raises alerts. The id includes the bar, so
			// each signal has its own alert; 10 is the re-arm time in seconds.
			if (EnableAlerts && State == State.Realtime)
				Alert("XT_L" + bar, Priority.High, "XTrader long: zone held", AlertSound,
				      10, Brushes.Black, LongLineBrush);

			if (DebugPrints)
				Print(string.Format("[XTRADER] {0} LONG SIGNAL pivotLow={1} zoneTop={2} baseLine={3} close={4}",
					Time[o], p.Price, touchAt, lv, Close[o]));
		}

		private void FireShortSignal(int o, int bar, XPivot p, double sv, double touchAt)
		{
			double arrowY = High[o] + ArrowOffsetTicks * TickSize;

			Values[0][o] = -1;
			if (ShowArrows)
				Draw.ArrowDown(this, "XT_SS" + bar, false, o, arrowY, ShortLineBrush);

			if (UseBackBrush && shortBackBrush != null)
				BackBrushes[o] = shortBackBrush;

			if (EnableAlerts && State == State.Realtime)
				Alert("XT_S" + bar, Priority.High, "XTrader short: zone held", AlertSound,
				      10, Brushes.Black, ShortLineBrush);

			if (DebugPrints)
				Print(string.Format("[XTRADER] {0} SHORT SIGNAL pivotHigh={1} zoneBottom={2} baseLine={3} close={4}",
					Time[o], p.Price, touchAt, sv, Close[o]));
		}

		// ------------------------------------------------------------------ lines
		// Everything below is straight-line algebra in PRICE space. The bar index is the
		// x axis and a pivot's own value is the y axis, so there is no pixel or
		// screen to project through and every consumer reads the line at the right x.

		// Base-line price at a bar: a straight line through both anchor pivots, projected
		// to that bar.
		private double LongBaseLine(int atBar)
		{
			if (longA == null || longB == null)
				return double.NaN;
			return LineValue(longA.Price, longA.Bar, longB.Price, longB.Bar, atBar);
		}

		private double ShortBaseLine(int atBar)
		{
			if (shortA == null || shortB == null)
				return double.NaN;
			return LineValue(shortA.Price, shortA.Bar, shortB.Price, shortB.Bar, atBar);
		}

		// Farthest the band may reach, as an absolute PRICE offset beyond the BASE line.
		// NaN = no cap.
		private double ZoneLimit(XPivot a, XPivot b, bool isLong)
		{
			// NaN means no cap. That happens only when both ZoneMaxGrowth and ZoneMaxTicks are 0.
			double lim = double.NaN;

			if (ZoneMaxGrowth > 0.0 && a != null && b != null)
			{
				// MAX of the two anchor gaps, scaled by the growth factor.
				double gapA = isLong ? a.Buffer - a.Price : a.Price - a.Buffer;
				double gapB = isLong ? b.Buffer - b.Price : b.Price - b.Buffer;
				double maxGap = Math.Max(gapA, gapB);
				if (maxGap < 0.0) maxGap = 0.0;   // flat/crossed anchors get no fan-out room
				// Example (long): A low 100 / close 101 gives gap 1, B low 102 / close 102.5 gives
				// gap 0.5. Max 1 × growth 2 + pad 0.25 = 2.25; with Zone Max Width at 1.5 in price
				// the cap becomes 1.5.
				lim = maxGap * ZoneMaxGrowth + zonePad;
			}

			if (zoneMaxAbs > 0.0)
				lim = double.IsNaN(lim) ? zoneMaxAbs : Math.Min(lim, zoneMaxAbs);

			return lim;
		}

		// Far edge of the LONG zone, never below the base line and held back by the cap.
		private double LongZoneTop(int atBar)
		{
			if (longA == null || longB == null)
				return double.NaN;

			// Both the edge and the cap are measured from the base line at the same bar.
			double baseL = LongBaseLine(atBar);

			double edge;
			// In TwoPoint mode the buffers sit at BufBar, not Bar, so the slope differs from the
			// base line. Example: base 100@10 and 102@20, buffers 101@9 and 102.5@19. At bar 30
			// the base is 104 and the edge 104.15, so the band narrows over time and can cross,
			// which the final Max handles.
			if (ZoneMode == XTraderZoneMode.TwoPoint)
			{
				// The band edge is its own trend line through the two reversal closes, so
				// it carries its own slope. Reads the close of EACH anchor at ITS bar.
				edge = LineValue(longA.Buffer, longA.BufBar, longB.Buffer, longB.BufBar, atBar);
			}
			else
			{
				// Parallel band: the wider of the two anchor gaps above the base line.
				double width = Math.Max(longA.Buffer - longA.Price, longB.Buffer - longB.Price);
				if (width < 0.0) width = 0.0;
				// Parallel mode never narrows: the width is fixed at anchoring and a negative gap
				// counts as 0.
				edge = baseL + width;
			}

			// The pad applies in both modes and before the cap, so a tight cap can absorb it.
			edge += zonePad;

			// Cap whichever MODE is active. NaN = no cap configured.
			double cap = ZoneLimit(longA, longB, isLong: true);
			if (!double.IsNaN(cap))
				edge = Math.Min(edge, baseL + cap);

			// Always at or above the base line. After the cap, so the cap can tighten
			// the band but never invert it.
			return Math.Max(baseL, edge);
		}

		/// <summary>
		/// Mirror of LongZoneTop: the gaps are Price - Buffer, the edge moves downward, and the cap
		/// and clamp use Max/Min the other way round.
		/// </summary>
		private double ShortZoneBottom(int atBar)
		{
			if (shortA == null || shortB == null)
				return double.NaN;

			double baseS = ShortBaseLine(atBar);

			double edge;
			if (ZoneMode == XTraderZoneMode.TwoPoint)
			{
				edge = LineValue(shortA.Buffer, shortA.BufBar, shortB.Buffer, shortB.BufBar, atBar);
			}
			else
			{
				// the wider of the two anchor gaps below the base line
				double width = Math.Max(shortA.Price - shortA.Buffer, shortB.Price - shortB.Buffer);
				if (width < 0.0) width = 0.0;
				edge = baseS - width;
			}

			edge -= zonePad;

			double cap = ZoneLimit(shortA, shortB, isLong: false);
			if (!double.IsNaN(cap))
				edge = Math.Max(edge, baseS - cap);

			// Always at or below the base line for a SHORT trend
			return Math.Min(baseS, edge);
		}

		// The level THIS line is tested against: the zone edge, or the base line when
		// TouchZoneCounts is off.
		private double LongTouchLevel(int atBar)
		{
			return TouchZoneCounts ? LongZoneTop(atBar) : LongBaseLine(atBar);
		}

		private double ShortTouchLevel(int atBar)
		{
			return TouchZoneCounts ? ShortZoneBottom(atBar) : ShortBaseLine(atBar);
		}

		private void DrawLong()
		{
			if (!ShowLines || longA == null || longB == null)
				return;

			// The tag is per sequence number, so a re-anchored line gets new objects instead of
			// moving the old ones.
			longTag = "XT_L" + longSeq;
			Draw.Ray(this, longTag, false,
				CurrentBar - longA.Bar, longA.Price,
				CurrentBar - longB.Bar, longB.Price,
				LongLineBrush, DashStyleHelper.Dash, LineWidth);

			// the zone edge as a ray of its own
			if (ShowZone)
			{
				longTopTag = "XT_LTop" + longSeq;
				// The ray is straight through the zone edge at the two anchor bars. Further out,
				// the cap or the clamp can bend the plotted edge (Values[2]) away from it.
				Draw.Ray(this, longTopTag, false,
					CurrentBar - longA.Bar, LongZoneTop(longA.Bar),
					CurrentBar - longB.Bar, LongZoneTop(longB.Bar),
					LongZoneBrush, DashStyleHelper.DashDot, 1);
			}
		}

		private void DrawShort()
		{
			if (!ShowLines || shortA == null || shortB == null)
				return;

			shortTag = "XT_S" + shortSeq;
			Draw.Ray(this, shortTag, false,
				CurrentBar - shortA.Bar, shortA.Price,
				CurrentBar - shortB.Bar, shortB.Price,
				ShortLineBrush, DashStyleHelper.Dash, LineWidth);

			if (ShowZone)
			{
				shortTopTag = "XT_STop" + shortSeq;
				Draw.Ray(this, shortTopTag, false,
					CurrentBar - shortA.Bar, ShortZoneBottom(shortA.Bar),
					CurrentBar - shortB.Bar, ShortZoneBottom(shortB.Bar),
					ShortZoneBrush, DashStyleHelper.DashDot, 1);
			}
		}

		// the buffer zone itself, as a coloured region between the base line plot and the zone plot
		// Redrawn on each update from the anchor bar to the newest bar under the same tag.
		private void PaintZones(int o)
		{
			if (!ShowZone)
				return;

			if (longA != null && longB != null && longStart >= 0)
			{
				// bars-ago of the anchoring bar. The region is redrawn under the same tag each
				// bar, so it stretches forward to the newest closed bar.
				int from = CurrentBar - longStart;
				// Skipped on the anchoring bar itself, where start and end would be the same bar.
				if (from > o)
				{
					longZoneTag = "XT_LZ" + longSeq;
					Draw.Region(this, longZoneTag, from, o, Values[1], Values[2], Brushes.Transparent, LongZoneBrush, ZoneOpacity, 0);
				}
			}

			if (shortA != null && shortB != null && shortStart >= 0)
			{
				int from = CurrentBar - shortStart;
				if (from > o)
				{
					shortZoneTag = "XT_SZ" + shortSeq;
					Draw.Region(this, shortZoneTag, from, o, Values[3], Values[4], Brushes.Transparent, ShortZoneBrush, ZoneOpacity, 0);
				}
			}
		}

		// remove the Ray/Region of a retired line unless history is wanted
		private void RetireLong()
		{
			// With history kept, only the tags are forgotten, so the objects stay on the chart and
			// later retirements never remove them. Signal arrows use separate per-bar tags and are
			// never removed here.
			if (KeepHistoricalLines)
			{
				longTag = longTopTag = longZoneTag = null;
				return;
			}
			if (longTag != null)  { RemoveDrawObject(longTag);  longTag = null; }
			if (longTopTag != null) { RemoveDrawObject(longTopTag); longTopTag = null; }
			if (longZoneTag != null) { RemoveDrawObject(longZoneTag); longZoneTag = null; }
		}

		private void RetireShort()
		{
			if (KeepHistoricalLines)
			{
				shortTag = shortTopTag = shortZoneTag = null;
				return;
			}
			if (shortTag != null)  { RemoveDrawObject(shortTag);  shortTag = null; }
			if (shortTopTag != null) { RemoveDrawObject(shortTopTag); shortTopTag = null; }
			if (shortZoneTag != null) { RemoveDrawObject(shortZoneTag); shortZoneTag = null; }
		}

		// ----------------------------------------------------------------- pivots

		// +1 up, -1 down, 0 flat
		private int BarDir(int barsAgo)
		{
			if (Close[barsAgo] > Open[barsAgo]) return 1;
			if (Close[barsAgo] < Open[barsAgo]) return -1;
			return 0;
		}

		// A frozen copy of the brush at the back brush opacity
		private Brush MakeBackBrush(Brush source)
		{
			// Only solid colours can be copied with a new opacity; any other brush type disables
			// the back brush.
			SolidColorBrush src = source as SolidColorBrush;
			if (src == null)
				return null;

			SolidColorBrush back = new SolidColorBrush(src.Color)
			{
				Opacity = Math.Max(0, Math.Min(100, BackBrushOpacity)) / 100.0
			};
			// A frozen WPF brush is read-only and can be shared across threads, so one instance
			// serves every signal bar.
			back.Freeze();
			return back;
		}

		// The reversal pivot of the swing that ended with the flip
		private XPivot MakePivot(int fromBar, int toBar, bool isLow)
		{
			// ----- pivot high/low -----
			// lowest low / highest high from the last bar of the old direction up to the
			// bar that recorded the flip
			int found = -1;
			double best = isLow ? double.MaxValue : double.MinValue;

			// Inclusive on both ends. The strict comparison keeps the earliest bar when two bars
			// share the extreme.
			for (int scanBar = fromBar; scanBar <= toBar; scanBar++)
			{
				int ago = CurrentBar - scanBar;
				if (ago < 0 || ago > CurrentBar)
					continue;

				double v = isLow ? Low[ago] : High[ago];
				if (isLow ? (v < best) : (v > best)) { best = v; found = scanBar; }
			}

			if (found < 0)
				return null;

			// ----- Buffer zone -------
			// The close of the last bar before the flip
			int fromAgo = CurrentBar - fromBar;
			if (fromAgo < 0 || fromAgo > CurrentBar)
				return null;

			// The buffer is the close of the last bar of the old direction, even when the extreme
			// itself is on the flip bar.
			double close = Close[fromAgo];

			// A low's buffer cannot sit below its own pivot, nor a high's above it: the
			// close is clamped to the pivot's extreme.
			if (isLow && close < best) close = best;
			if (!isLow && close > best) close = best;

			return new XPivot { Bar = found, Price = best, BufBar = fromBar, Buffer = close, Confirm = toBar };
		}

		// value of a two-point line at ANY bar, not just the drawn ends - so the base
		// line and the zone edge stay one continuous trend line
		private double LineValue(double aPrice, int aBar, double bPrice, int bBar, int atBar)
		{
			// Two anchors on one bar would divide by zero; the newer price is used flat instead.
			if (bBar == aBar)
				return bPrice;

			// slope in PRICE per BAR
			double slope = (bPrice - aPrice) / (bBar - aBar);
			return aPrice + slope * (atBar - aBar);
		}

		// ------------------------------------------------------------------ plots
		// Values[0] = signal, 1/2 = long base/top, 3/4 = short base/bottom
		private void PublishPlots(int o, int bar)
		{
			if (longA != null && longB != null)
			{
				Values[1][o] = LongBaseLine(bar);
				Values[2][o] = LongZoneTop(bar);
			}
			else
			{
				// NaN leaves a gap in the plot, and the zone region has nothing to fill there.
				Values[1][o] = double.NaN;
				Values[2][o] = double.NaN;
			}

			if (shortA != null && shortB != null)
			{
				Values[3][o] = ShortBaseLine(bar);
				Values[4][o] = ShortZoneBottom(bar);
			}
			else
			{
				Values[3][o] = double.NaN;
				Values[4][o] = double.NaN;
			}
		}

		private void SyncLivePlots()
		{
			// The lines are projected to the forming bar's own index, so the live plot value moves
			// forward by one slope step each bar.
			PublishPlots(0, CurrentBar);
		}
		
		// ===========================================
		// Properties
		// ===========================================
		
		// Indicator Information
        [ReadOnly(true)]
        [XmlIgnore]
        [Display(Name="Version", Order=1, GroupName="00. Indicator Info")]
        public string IndicatorVersion
        {
            get { return VERSION_STRING; }
            set { }
        }

        [ReadOnly(true)]
        [XmlIgnore]
        [Display(Name="Author", Order=2, GroupName="00. Indicator Info")]
        public string IndicatorAuthor
        {
            get { return AUTHOR_STRING; }
            set { }
        }
        // ------------------------------------------------------------------ settings
		// 1. Display
        [NinjaScriptProperty]
		[Display(Name="Show Trend Lines", Order=1, GroupName="1. Display")]
		public bool ShowLines { get; set; }

		[NinjaScriptProperty]
		[Display(Name="Show Buffer Zone", Order=2, GroupName="1. Display")]
		public bool ShowZone { get; set; }

		[NinjaScriptProperty]
		[Display(Name="Keep Retired Lines", Order=3, GroupName="1. Display")]
		public bool KeepHistoricalLines { get; set; }

		[Range(1, 10)]
		[NinjaScriptProperty]
		[Display(Name="Line Width", Order=4, GroupName="1. Display")]
		public int LineWidth { get; set; }

		[Range(0, 100)]
		[NinjaScriptProperty]
		[Display(Name="Zone Opacity", Order=5, GroupName="1. Display")]
		public int ZoneOpacity { get; set; }

		[XmlIgnore]
		[Display(Name="Long Line Colour",Order=6, GroupName="1. Display")]
		public Brush LongLineBrush { get; set; }
		/// <summary>
		/// The Brush is excluded from XML and saved through this string, so the colour survives a
		/// workspace save and reload.
		/// </summary>
		[Browsable(false)]
		public string LongLineBrushSerializable { get { return Serialize.BrushToString(LongLineBrush); } set { LongLineBrush = Serialize.StringToBrush(value); } }

		[XmlIgnore]
		[Display(Name="Long Zone Colour",Order=7, GroupName="1. Display")]
		public Brush LongZoneBrush { get; set; }
		[Browsable(false)]
		public string LongZoneBrushSerializable { get { return Serialize.BrushToString(LongZoneBrush); } set { LongZoneBrush = Serialize.StringToBrush(value); } }

		[XmlIgnore]
		[Display(Name="Short Line Colour",Order=8, GroupName="1. Display")]
		public Brush ShortLineBrush { get; set; }
		[Browsable(false)]
		public string ShortLineBrushSerializable { get { return Serialize.BrushToString(ShortLineBrush); } set { ShortLineBrush = Serialize.StringToBrush(value); } }

		[XmlIgnore]
		[Display(Name="Short Zone Colour",Order=9, GroupName="1. Display")]
		public Brush ShortZoneBrush { get; set; }
		[Browsable(false)]
		public string ShortZoneBrushSerializable { get { return Serialize.BrushToString(ShortZoneBrush); } set { ShortZoneBrush = Serialize.StringToBrush(value); } }

		// 2. Trend rules 
        [NinjaScriptProperty]
		[Display(Name="Zone Mode", Order=1, GroupName="2. Trend Rules", Description="Parallel = constant-width band offset from the base line. TwoPoint = the band edge is its own trend line through the two reversal closes.")]
		public XTraderZoneMode ZoneMode { get; set; }

		[Range(0, 1000)]
		[NinjaScriptProperty]
		[Display(Name="Zone Extra (Ticks)", Order=2, GroupName="2. Trend Rules", Description="Extra padding added to the far edge of the zone on top of the close distance.")]
		public int ZoneExtraTicks { get; set; }

		/// <summary>
		/// Not a NinjaScriptProperty, so it is not a parameter when another script calls this
		/// indicator; it keeps its default there.
		/// </summary>
		[Range(0, 20)]
		[Display(Name="Zone Max Growth (x Anchor Gap)", Order=3, GroupName="2. Trend Rules", Description="Caps how wide the band may fan out, as a multiple of its width at the two anchor pivots. In TwoPoint mode the two edges have independent slopes and will otherwise diverge without limit. 0 = uncapped.")]
		public double ZoneMaxGrowth { get; set; }

		[Range(0, 10000)]
		[Display(Name="Zone Max Width (Ticks)", Order=4, GroupName="2. Trend Rules", Description="Hard ceiling on the distance between the base line and the zone edge, whichever cap is tighter. 0 = no fixed ceiling.")]
		public int ZoneMaxTicks { get; set; }

		[NinjaScriptProperty]
		[Display(Name="Require Higher Lows / Lower Highs", Order=5, GroupName="2. Trend Rules", Description="Long lines must slope up and short lines must slope down. Off = the line is simply the last two pivots whatever the slope.")]
		public bool RequireValidSlope { get; set; }

		[NinjaScriptProperty]
		[Display(Name="Signal Valid Anywhere In Zone", Order=6, GroupName="2. Trend Rules", Description="On = reaching into the buffer zone validates the signal. Off = price must reach the base pivot line itself.")]
		public bool TouchZoneCounts { get; set; }

		[NinjaScriptProperty]
		[Display(Name="Break On Close Beyond Line", Order=7, GroupName="2. Trend Rules", Description="Any bar closing through the BASE line kills the trend, not only a reversal bar.")]
		public bool BreakOnClose { get; set; }

		[Range(0, 1000)]
		[NinjaScriptProperty]
		[Display(Name="Touch Tolerance (Ticks)", Order=8, GroupName="2. Trend Rules", Description="Extra room beyond the zone edge that still counts as a touch.")]
		public int TouchToleranceTicks { get; set; }

		[Range(0, 1000)]
		[Display(Name="Max Wick Pierce (Ticks)", Order=9, GroupName="2. Trend Rules", Description="Deepest a WICK may run past the base line and still count as a touch. A close beyond the line always ends the trend regardless. 0 = no limit, so any wick through the line is treated as a sweep and still signals.")]
		public int PierceToleranceTicks { get; set; }

		[Range(0, 10000)]
		[Display(Name="Signal Max Distance (Ticks)", Order=10, GroupName="2. Trend Rules", Description="How far from the zone a reversal may form and still cash in an earlier touch. Stops a graze from validating a pivot that formed well away from the line. 0 = no limit.")]
		public int SignalMaxDistanceTicks { get; set; }

		[Range(0, 1000)]
		[NinjaScriptProperty]
		[Display(Name="Break Tolerance (Ticks)", Order=11, GroupName="2. Trend Rules", Description="How far beyond the base line a close must be before the trend counts as broken.")]
		public int BreakToleranceTicks { get; set; }

		// 3. Alerts
        [NinjaScriptProperty]
		[Display(Name="Show Signal Arrows", Order=1, GroupName="3. Alerts")]
		public bool ShowArrows { get; set; }

		[Range(0, 100)]
		[NinjaScriptProperty]
		[Display(Name="Arrow Offset (Ticks)", Order=2, GroupName="3. Alerts")]
		public int ArrowOffsetTicks { get; set; }

		[NinjaScriptProperty]
		[Display(Name="Back Brush", Order=3, GroupName="3. Alerts", Description="Shade the signal bar in the long / short colour.")]
		public bool UseBackBrush { get; set; }

		[Range(0, 100)]
		[NinjaScriptProperty]
		[Display(Name="Back Brush Opacity", Order=4, GroupName="3. Alerts", Description="How strong the signal-bar shading is. Read once when the indicator loads.")]
		public int BackBrushOpacity { get; set; }

		[NinjaScriptProperty]
		[Display(Name="Enable Alerts", Order=5, GroupName="3. Alerts")]
		public bool EnableAlerts { get; set; }

		[NinjaScriptProperty]
		[Display(Name="Alert Sound", Order=6, GroupName="3. Alerts")]
		public string AlertSound { get; set; }

		// 4. Diagnostics
        [NinjaScriptProperty]
		[Display(Name="Debug Prints", Order=1, GroupName="4. Diagnostics")]
		public bool DebugPrints { get; set; }
		
		// --------------------------------------------------------- Predator X plots

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Signal => Values[0];

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> LongTrend => Values[1];

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> LongZoneTopPlot => Values[2];

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> ShortTrend => Values[3];

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> ShortZoneBotPlot => Values[4];
	}
}
