// Host stand-in (the platform's part on Linux): what a user's mouse and keyboard do to one element, delivered the
// way a platform handler delivers it, through the stand-ins' platform hooks: SKCanvasView.SendTouch (tap) and
// Snapshot (draw), KeyboardBehavior.SendKey (key).

using System.Reflection;
using Plugin.Maui.KeyListener;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Host;

static class Gestures
{
	const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

	public static string? Click(Element e)
	{
		switch (e)
		{
			case IButton b: b.Pressed(); b.Released(); b.Clicked(); return null;
			case RadioButton r: r.IsChecked = true; return null;
			case CheckBox c: c.IsChecked = !c.IsChecked; return null;
			case Switch s: s.IsToggled = !s.IsToggled; return null;
			case MenuItem m: ((IMenuItemController)m).Activate(); return null;
			default: return Tap(e, "");
		}
	}

	public static string? Type(Element e, string text)
	{
		// A date picker takes the date its dialog would return (yyyy-MM-dd).
		if (e is DatePicker dp)
		{
			if (!DateTime.TryParse(Commands.Unquote(text), System.Globalization.CultureInfo.InvariantCulture, out var date)) return $"not a date: {text}";
			dp.Date = date;
			return null;
		}
		if (e is not InputView input) return $"{e.GetType().Name} takes no typing";
		if (input.IsReadOnly) return "it is read-only";
		text = Commands.Unquote(text);
		bool enter = text.EndsWith("\\n");
		if (enter) text = text[..^2];
		text = text.Replace("\\n", "\n");
		if (input.MaxLength >= 0 && text.Length > input.MaxLength) text = text[..input.MaxLength];
		input.Focus();
		input.Text = text;
		if (enter)
			switch (input)
			{
				case Entry en: en.SendCompleted(); break;
				case Editor ed: ed.SendCompleted(); break;
				case SearchBar sb: ((ISearchBarController)sb).OnSearchButtonPressed(); break;
			}
		input.Unfocus();
		return null;
	}

	public static string? Check(Element e, string arg)
	{
		bool? on = arg.Trim().ToLowerInvariant() switch { "on" or "yes" or "true" => true, "off" or "no" or "false" => false, "" => null, _ => throw new ArgumentException("check takes on or off") };
		switch (e)
		{
			case CheckBox c: c.IsChecked = on ?? !c.IsChecked; return null;
			case Switch s: s.IsToggled = on ?? !s.IsToggled; return null;
			case RadioButton r: r.IsChecked = on ?? true; return null;
			default: return $"{e.GetType().Name} cannot be checked";
		}
	}

	public static string? Pick(Element e, string arg)
	{
		arg = Commands.Unquote(arg.Trim());
		// A picker's list drops down first (Opened), as a platform opens it when clicked.
		if (e is Picker { IsOpen: false } opening) opening.IsOpen = true;
		var texts = Commands.Items(e).Select(i => i.Text).ToList();
		int index = texts.IndexOf(arg);
		if (index < 0) index = texts.FindIndex(t => string.Equals(t, arg, StringComparison.OrdinalIgnoreCase));
		if (index < 0 && int.TryParse(arg, out int i) && i >= 0 && i < texts.Count) index = i;
		if (index < 0 && texts.Count(t => t.Contains(arg, StringComparison.OrdinalIgnoreCase)) == 1)
			index = texts.FindIndex(t => t.Contains(arg, StringComparison.OrdinalIgnoreCase));
		if (index < 0) return $"no item \"{arg}\" ({texts.Count} items)";
		switch (e)
		{
			case Picker p: p.SelectedIndex = index; p.IsOpen = false; return null;
			case ListView lv: lv.NotifyRowTapped(index); return null;
		}
		var item = ((System.Collections.IEnumerable)e.GetType().GetProperty("ItemsSource")!.GetValue(e)!).Cast<object>().ElementAt(index);
		switch (e)
		{
			case SelectableItemsView { SelectionMode: SelectionMode.None }: return "its selection is off";
			case SelectableItemsView { SelectionMode: SelectionMode.Multiple } m:
				if (!m.SelectedItems.Remove(item)) m.SelectedItems.Add(item);
				return null;
			default:
				var selected = e.GetType().GetProperty("SelectedItem");
				if (selected?.CanWrite != true) return $"{e.GetType().Name} has no selection";
				selected.SetValue(e, item);
				return null;
		}
	}

	/// <summary>A tap at (x, y) in the element: a touch to a canvas view, then the tap gestures of it or its parents;
	/// a tap on a picker opens its list (Opened).</summary>
	public static string? Tap(Element e, string arg)
	{
		if (e is Picker picker) { picker.IsOpen = true; return null; }
		var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
		bool right = words.Remove("right");
		var xy = words.Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
		var ve = e as VisualElement;
		var point = xy.Length >= 2 ? new Point(xy[0], xy[1]) : new Point(Math.Max(ve?.Width ?? 0, 0) / 2, Math.Max(ve?.Height ?? 0, 0) / 2);
		bool done = Touch(e, point, right ? SKMouseButton.Right : SKMouseButton.Left);
		if (right) return done ? null : $"{e.GetType().Name} takes no right click";
		for (Element? v = e; v != null && v is not Page; v = v.Parent)
		{
			var taps = (v as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().Where(t => t.NumberOfTapsRequired <= 1).ToList();
			if (taps is not { Count: > 0 }) continue;
			var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", Any)!;
			foreach (var t in taps) send.Invoke(t, [v, new Func<IElement?, Point?>(_ => point)]);
			return null;
		}
		return done ? null : $"{e.GetType().Name} takes no click or tap";
	}

	/// <summary>Touch on an SKCanvasView, as its handler delivers a mouse click: pressed, then released.</summary>
	static bool Touch(Element e, Point at, SKMouseButton button)
	{
		if (e is not SKCanvasView { EnableTouchEvents: true } canvas) return false;
		var point = new SKPoint((float)at.X, (float)at.Y);
		canvas.SendTouch(new SKTouchEventArgs(SKTouchAction.Pressed, button, point, true));
		canvas.SendTouch(new SKTouchEventArgs(SKTouchAction.Released, button, point, false));
		return true;
	}

	/// <summary>Paints an SKCanvasView at its laid-out size into a PNG file (the stand-in's Snapshot).</summary>
	public static string? Draw(Element e, string arg)
	{
		string file = Commands.Unquote(arg.Trim());
		if (file == "") return "draw needs a file name";
		if (e is not SKCanvasView canvas) return $"{e.GetType().Name} is not an SKCanvasView";
		using var image = canvas.Snapshot();
		if (image == null) return "it has no size (not laid out or hidden)";
		using var data = image.Encode(SKEncodedImageFormat.Png, 100);
		using (var stream = File.Create(file)) data.SaveTo(stream);
		Out.Line($"drawn: {Path.GetFullPath(file)} {image.Width}x{image.Height}");
		return null;
	}

	/// <summary>A key press (down, then up) to the KeyboardBehaviors of the top page and its elements.</summary>
	public static string? Key(Page page, string rest)
	{
		var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0) return "key needs a key name";
		var onPage = Commands.Tree(page).OfType<VisualElement>().ToHashSet();
		if (!onPage.Any(v => v.Behaviors.OfType<KeyboardBehavior>().Any())) return $"no KeyboardBehavior listens on {page.GetType().Name}";
		string name = words[0].ToLowerInvariant() switch { "return" => "Enter", "esc" => "Escape", "del" => "Delete", var w => w };
		if (name.Length == 1 && char.IsDigit(name[0])) name = "Number" + name;
		if (!Enum.TryParse(name, true, out KeyboardKeys key) || int.TryParse(name, out _)) return $"no key \"{words[0]}\"";
		KeyboardModifiers modifiers = default;
		foreach (var m in words.Skip(1))
			modifiers |= m.ToLowerInvariant() switch
			{
				"ctrl" or "control" => KeyboardModifiers.Ctrl, "shift" => KeyboardModifiers.Shift, "alt" => KeyboardModifiers.Alt,
				"cmd" or "command" => KeyboardModifiers.Command, _ => throw new ArgumentException($"no modifier \"{m}\" (ctrl shift alt cmd)"),
			};
		KeyboardBehavior.SendKey(key, modifiers, '\0', onPage.Contains);
		return null;
	}
}
