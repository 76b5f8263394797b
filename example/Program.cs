// Does the platform's part for XTrader: loads bars from a file, applies settings as the
// properties dialog would, runs the indicator through history and live ticks, and prints what
// the chart would show.
//
//   dotnet run --project example -- BARS.csv [--live N] [--tick SIZE] [Name=Value ...]
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators.DorleBex;

// Parses arguments into two run options and any number of property settings, reads the bar rows,
// then calls Start only after every setting has been applied. After the run it walks the bars from
// oldest to newest, turning each index into a bars-ago offset for the series lookups. It then
// lists the drawings the indicator left behind. The exit code is 2 with no arguments, 1 for a
// refused setting and 0 otherwise. The invariant culture comes first so that number parsing does
// not depend on the machine's locale.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

if (args.Length == 0)
{
	Console.Error.WriteLine("usage: BARS.csv [--live N] [--tick SIZE] [Name=Value ...]");
	return 2;
}

int live = 0;
double tick = 0.25;
XTrader indicator = new XTrader();
// Argument 0 is the bar file, so options start at 1; --live and --tick consume the next argument,
// which is why i is advanced inside the loop.
for (int i = 1; i < args.Length; i++)
{
	if (args[i] == "--live")
		live = int.Parse(args[++i]);
	else if (args[i] == "--tick")
		tick = double.Parse(args[++i]);
	else
	{
		string error = Apply(indicator, args[i]);
		if (error != null)
		{
			Console.Error.WriteLine(error);
			return 1;
		}
	}
}

// The header row is skipped and blank rows are dropped; each row holds time, open, high, low and
// close, with the time in exactly the shown format.
List<Bar> bars = File.ReadLines(args[0]).Skip(1).Where(line => line.Trim().Length > 0).Select(line =>
{
	string[] f = line.Split(',');
	return new Bar(DateTime.ParseExact(f[0].Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
		double.Parse(f[1]), double.Parse(f[2]), double.Parse(f[3]), double.Parse(f[4]));
}).ToList();

Console.WriteLine($"{indicator.DisplayName} {indicator.IndicatorVersion} {indicator.IndicatorAuthor}");
indicator.Start(bars, tick, live);

string Plot(Series<double> series, int ago)
{
	double value = series[ago];
	// NaN marks a bar with no plot value and prints as a dash.
	return double.IsNaN(value) ? "-" : value.ToString("0.#####");
}

Console.WriteLine("bar time open high low close | Signal LongTrend LongZoneTop ShortTrend ShortZoneBottom | back");
for (int bar = 0; bar <= indicator.CurrentBar; bar++)
{
	// With CurrentBar 9, bar 0 is 9 bars ago and bar 9 is 0 bars ago.
	int ago = indicator.CurrentBar - bar;
	// Bars without a solid background brush print nothing after the plots.
	string back = indicator.BackBrushes[ago] is SolidColorBrush brush ? $" | {brush.Color} {brush.Opacity:0.##}" : "";
	Console.WriteLine($"{bar} {indicator.Time[ago]:yyyy-MM-dd HH:mm:ss} {indicator.Open[ago]} {indicator.High[ago]} {indicator.Low[ago]} {indicator.Close[ago]} | "
		+ $"{Plot(indicator.Signal, ago)} {Plot(indicator.LongTrend, ago)} {Plot(indicator.LongZoneTopPlot, ago)} "
		+ $"{Plot(indicator.ShortTrend, ago)} {Plot(indicator.ShortZoneBotPlot, ago)}{back}");
}

Console.WriteLine("drawings:");
// Sorting by start bar and then tag keeps the listing independent of dictionary order.
foreach (DrawingObject d in indicator.DrawObjects.Values.OrderBy(d => d.StartBar).ThenBy(d => d.Tag))
{
	string colour = (d.Brush as SolidColorBrush)?.Color.ToString();
	Console.WriteLine(d.Kind == "region"
		? $"{d.Tag} region bars {d.StartBar}-{d.EndBar} {colour} opacity {d.Opacity}"
		: $"{d.Tag} {d.Kind} bar {d.StartBar} @ {d.StartY:0.#####} - bar {d.EndBar} @ {d.EndY:0.#####} {colour}");
}
return 0;

// Sets one public property from its text, as the properties dialog would; the message when refused.
static string Apply(XTrader indicator, string setting)
{
	int eq = setting.IndexOf('=');
	// For "Period=14", the name is "Period" and the text is "14"; no '=', a leading '=', or a
	// missing or read-only property is refused.
	PropertyInfo property = eq > 0 ? typeof(XTrader).GetProperty(setting.Substring(0, eq)) : null;
	if (property == null || !property.CanWrite)
		return $"unknown setting: {setting}";

	string name = property.GetCustomAttribute<DisplayAttribute>()?.Name ?? property.Name;
	try
	{
		// The range is checked before SetValue, so a refused or unconvertible value leaves the
		// property unchanged.
		object value = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(setting.Substring(eq + 1));
		RangeAttribute range = property.GetCustomAttribute<RangeAttribute>();
		if (range != null && !range.IsValid(value))
			return range.FormatErrorMessage(name);
		property.SetValue(indicator, value);
		return null;
	}
	catch (Exception e)
	{
		// When the thrown exception wraps another, the inner message is reported.
		return $"{name}: {(e.InnerException ?? e).Message}";
	}
}
