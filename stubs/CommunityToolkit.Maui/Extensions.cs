// Stand-in for the CommunityToolkit.Maui package (not served here): app builder and colour helpers.
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui
{
	public static class AppBuilderExtensions
	{
		/// <summary>The stand-in needs no services registered.</summary>
		public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
	}
}

namespace CommunityToolkit.Maui.Core.Extensions
{
	/// <summary>A colour with one channel replaced (0..1), used by the colour animations.</summary>
	public static class ColorExtensions
	{
		public static Color WithRed(this Color color, double red) => new((float)red, color.Green, color.Blue, color.Alpha);

		public static Color WithGreen(this Color color, double green) => new(color.Red, (float)green, color.Blue, color.Alpha);

		public static Color WithBlue(this Color color, double blue) => new(color.Red, color.Green, (float)blue, color.Alpha);
	}
}

namespace CommunityToolkit.Maui.Alerts
{
	// The program imports this namespace but uses nothing from it; this keeps the namespace present.
	static class NamespaceAnchor
	{
	}
}
