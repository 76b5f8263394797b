// Stand-in for the few WPF types of System.Windows.Media that the indicator names
// (WPF does not run here): Brush, SolidColorBrush, Color and Brushes. Only the members the
// indicator and its platform stand-in call.
namespace System.Windows.Media
{
	public readonly record struct Color(byte A, byte R, byte G, byte B)
	{
		public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
	}

	public abstract class Brush
	{
		private double opacity = 1.0;

		public bool IsFrozen { get; private set; }

		// A frozen brush is read-only.
		public double Opacity
		{
			get { return opacity; }
			set { if (IsFrozen) throw new InvalidOperationException("The brush is frozen."); opacity = value; }
		}

		public void Freeze() { IsFrozen = true; }
	}

	public class SolidColorBrush : Brush
	{
		public SolidColorBrush(Color color) { Color = color; }

		public Color Color { get; }
	}

	public static class Brushes
	{
		public static readonly SolidColorBrush Black       = Frozen(0xFF000000);
		public static readonly SolidColorBrush DarkOrange  = Frozen(0xFFFF8C00);
		public static readonly SolidColorBrush SteelBlue   = Frozen(0xFF4682B4);
		public static readonly SolidColorBrush Transparent = Frozen(0x00FFFFFF);

		internal static SolidColorBrush Frozen(uint argb)
		{
			SolidColorBrush brush = new SolidColorBrush(new Color((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
			brush.Freeze();
			return brush;
		}
	}
}
