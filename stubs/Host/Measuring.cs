// Host stand-in (the platform's part on Linux): what a platform view answers when MAUI's layout measures it.
// Layouts and pages measure their children (MAUI's own cross-platform layout); a view without children answers
// its explicit size, else a plain estimate from its text and kind, since nothing is drawn here.

namespace Host;

static class Measuring
{
	public static Size Desired(IView view, double widthConstraint, double heightConstraint)
	{
		var size = view is ICrossPlatformLayout layout ? layout.CrossPlatformMeasure(widthConstraint, heightConstraint)
			: Estimate(view, widthConstraint, heightConstraint);
		double width = Explicit(view.Width) ?? Math.Min(size.Width, widthConstraint);
		double height = Explicit(view.Height) ?? Math.Min(size.Height, heightConstraint);
		width = Math.Max(Math.Min(width, view.MaximumWidth), Explicit(view.MinimumWidth) ?? 0);
		height = Math.Max(Math.Min(height, view.MaximumHeight), Explicit(view.MinimumHeight) ?? 0);
		return new Size(width, height);
	}

	static double? Explicit(double value) => double.IsNaN(value) || value < 0 ? null : value;

	static Size Estimate(IView view, double widthConstraint, double heightConstraint)
	{
		double font = view is ITextStyle { Font.Size: > 0 } t ? t.Font.Size : 14;
		double line = Math.Ceiling(font * 1.3);
		double TextWidth(string? text) => (text ?? "").Split('\n').Max(l => l.Length) * font * 0.55;
		double Fill(double fallback) => double.IsInfinity(widthConstraint) ? fallback : widthConstraint;
		switch (view)
		{
			case Label label:
				string text = label.FormattedText?.ToString() ?? label.Text ?? "";
				double w = TextWidth(text);
				int lines = text.Split('\n').Length;
				// Wrapping here divides the estimated width by the constraint, where a platform
				// text view breaks at measured words: 20 characters at font 14 estimate 154 wide,
				// so a constraint of 100 with word wrap gives 2 lines of 19, a size of 100 by 38.
				if (w > widthConstraint && label.LineBreakMode is LineBreakMode.WordWrap or LineBreakMode.CharacterWrap)
				{
					lines = (int)Math.Ceiling(w / widthConstraint) + lines - 1;
					w = widthConstraint;
				}
				return new Size(w, text == "" ? 0 : lines * line);
			case Button b: return new Size(TextWidth(b.Text) + 24, Math.Max(32, line + 12));
			case Editor: return new Size(Fill(200), Math.Max(line * 3, 64));
			case InputView i: return new Size(Math.Max(TextWidth(i.Text) + 16, 120), Math.Max(32, line + 12));
			case Picker or DatePicker or TimePicker: return new Size(Math.Max(TextWidth(Commands.Text((Element)view)) + 32, 120), 32);
			case CheckBox or ActivityIndicator: return new Size(32, 32);
			case Switch: return new Size(50, 32);
			case Slider or Stepper: return new Size(Fill(100), 32);
			case ProgressBar: return new Size(Fill(100), 4);
			case BoxView: return new Size(40, 40);
			case ItemsView or ListView:
				int count = (view.GetType().GetProperty("ItemsSource")?.GetValue(view) as System.Collections.IEnumerable)?.Cast<object>().Take(100).Count() ?? 0;
				return new Size(Fill(200), Math.Min(count * 40, double.IsInfinity(heightConstraint) ? count * 40 : heightConstraint));
			default: return Size.Zero;
		}
	}
}
