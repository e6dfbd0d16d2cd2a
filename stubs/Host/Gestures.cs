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

	/// <summary>
	/// A tap at (x, y) in the element (at a given point: on the visible element under it): a touch to a canvas view,
	/// a press and release to its pointer gestures, then the tap gestures of it or its parents for that button
	/// (double: two taps, then the double-tap gestures); a tap on a picker opens its list (Opened).
	/// </summary>
	public static string? Tap(Element e, string arg)
	{
		if (e is Picker picker) { picker.IsOpen = true; return null; }
		if (e is InputView input) { input.Focus(); return null; }
		var (target, point, words) = Target(e, arg);
		bool right = words.Contains("right"), twice = words.Contains("double");
		var button = right ? ButtonsMask.Secondary : ButtonsMask.Primary;
		bool done = false;
		for (int n = twice ? 2 : 1; n > 0; n--)
		{
			done |= Touch(target, point, right ? SKMouseButton.Right : SKMouseButton.Left);
			done |= Pointer(target, point, "Pressed", button) | Pointer(target, point, "Released", button);
			done |= Tapped(target, point, button, 1);
		}
		if (twice) done |= Tapped(target, point, button, 2);
		return done ? null : $"{target.GetType().Name} takes no {(right ? "right click" : "click or tap")}";
	}

	/// <summary>A press at (x1, y1), moves to (x2, y2) and a release there, as a mouse drag (right: right button): touches
	/// and pointer events to the element under (x1, y1), the pan gestures of it or its nearest parent that has any.</summary>
	public static string? Drag(Element e, string arg)
	{
		var (target, from, words) = Target(e, arg);
		var xy = Xy(arg);
		if (xy.Length < 4) return "drag needs X1 Y1 X2 Y2";
		bool right = words.Contains("right");
		var button = right ? ButtonsMask.Secondary : ButtonsMask.Primary;
		var sk = right ? SKMouseButton.Right : SKMouseButton.Left;
		var to = new Point(from.X + xy[2] - xy[0], from.Y + xy[3] - xy[1]);
		var pans = new List<(IPanGestureController Pan, Element On)>();
		for (Element? v = target; v != null && v is not Page && pans.Count == 0; v = v.Parent)
			foreach (var g in (v as View)?.GestureRecognizers.OfType<PanGestureRecognizer>().ToList() ?? [])
				pans.Add((g, v));
		bool done = Touch(target, from, sk, SKTouchAction.Pressed) | Pointer(target, from, "Pressed", button) | pans.Count > 0;
		foreach (var (pan, on) in pans) pan.SendPanStarted(on, 1);
		for (int i = 1; i <= 4; i++)
		{
			var at = new Point(from.X + (to.X - from.X) * i / 4, from.Y + (to.Y - from.Y) * i / 4);
			done |= Touch(target, at, sk, SKTouchAction.Moved) | Pointer(target, at, "Moved", button);
			foreach (var (pan, on) in pans) pan.SendPan(on, at.X - from.X, at.Y - from.Y, 1);
		}
		done |= Touch(target, to, sk, SKTouchAction.Released) | Pointer(target, to, "Released", button);
		foreach (var (pan, on) in pans) pan.SendPanCompleted(on, 1);
		return done ? null : $"{target.GetType().Name} takes no drag";
	}

	static Element? hovered;

	/// <summary>The mouse rests at (x, y) in the element: the pointer leaves what it was over and enters and moves there.</summary>
	public static string? Hover(Element e, string arg)
	{
		var (target, point, _) = Target(e, arg);
		if (hovered != null && hovered != target) Pointer(hovered, point, "Exited", ButtonsMask.Primary);
		bool done = hovered != target && Pointer(target, point, "Entered", ButtonsMask.Primary);
		hovered = target;
		done |= Pointer(target, point, "Moved", ButtonsMask.Primary);
		return done ? null : $"{target.GetType().Name} takes no pointer";
	}

	static double[] Xy(string arg) => arg.Split(' ', StringSplitOptions.RemoveEmptyEntries)
		.Where(w => double.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
		.Select(w => double.Parse(w, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

	/// <summary>The element a point (the first X Y of arg; none = the middle) falls on, the point in its units, the other words.</summary>
	static (Element Target, Point At, List<string> Words) Target(Element e, string arg)
	{
		var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
		var xy = Xy(arg);
		if (xy.Length >= 2) words.RemoveRange(words.FindIndex(w => double.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)), 2);
		if (xy.Length < 2)
		{
			var ve = e as VisualElement;
			return (e, new Point(Math.Max(ve?.Width ?? 0, 0) / 2, Math.Max(ve?.Height ?? 0, 0) / 2), words);
		}
		var (target, at) = Hit(e, new Point(xy[0], xy[1]));
		return (target, at, words);
	}

	/// <summary>The deepest visible element under a point of e (in e's units, scrolled content included), and the point in its units.</summary>
	static (Element, Point) Hit(Element e, Point p)
	{
		var scroll = e is ScrollView sv ? new Point(sv.ScrollX, sv.ScrollY) : Point.Zero;
		foreach (var child in ((IVisualTreeElement)e).GetVisualChildren().OfType<VisualElement>().Reverse())
		{
			if (!child.IsVisible || child.InputTransparent) continue;
			var q = new Point(p.X + scroll.X - child.Frame.X - child.TranslationX, p.Y + scroll.Y - child.Frame.Y - child.TranslationY);
			if (q.X >= 0 && q.Y >= 0 && q.X < child.Frame.Width && q.Y < child.Frame.Height) return Hit(child, q);
		}
		return (e, p);
	}

	/// <summary>Where an element's top left sits on its page.</summary>
	static Point Origin(Element? e)
	{
		double x = 0, y = 0;
		for (; e is VisualElement v && e is not Page; e = e.Parent)
		{
			x += v.Frame.X + v.TranslationX;
			y += v.Frame.Y + v.TranslationY;
			if (e.Parent is ScrollView s) { x -= s.ScrollX; y -= s.ScrollY; }
		}
		return new Point(x, y);
	}

	/// <summary>A point of the target, as GetPosition(relativeTo) answers it (relativeTo null: the page).</summary>
	static Func<IElement?, Point?> Position(Element target, Point at)
	{
		var o = Origin(target);
		return rel => { var r = Origin(rel as Element); return new Point(o.X + at.X - r.X, o.Y + at.Y - r.Y); };
	}

	/// <summary>Raises a pointer event (Entered, Exited, Moved, Pressed, Released) on the pointer gestures of the target and its parents.</summary>
	static bool Pointer(Element target, Point at, string what, ButtonsMask button)
	{
		bool any = false;
		var send = typeof(PointerGestureRecognizer).GetMethod("SendPointer" + what, Any)!;
		for (Element? v = target; v != null && v is not Page; v = v.Parent)
			foreach (var g in (v as View)?.GestureRecognizers.OfType<PointerGestureRecognizer>().ToList() ?? [])
			{
				send.Invoke(g, [v, Position(target, at), null, button]);
				any = true;
			}
		return any;
	}

	/// <summary>The tap gestures (for that button and number of taps) of the target or its nearest parent that has any.</summary>
	static bool Tapped(Element target, Point at, ButtonsMask button, int taps)
	{
		for (Element? v = target; v != null && v is not Page; v = v.Parent)
		{
			var list = (v as View)?.GestureRecognizers.OfType<TapGestureRecognizer>()
				.Where(t => (taps == 1 ? t.NumberOfTapsRequired <= 1 : t.NumberOfTapsRequired == taps) && (t.Buttons & button) != 0).ToList();
			if (list is not { Count: > 0 }) continue;
			var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", Any)!;
			foreach (var t in list) send.Invoke(t, [v, Position(target, at)]);
			return true;
		}
		return false;
	}

	/// <summary>Touch on an SKCanvasView, as its handler delivers a mouse click (pressed, then released) or one step of a drag.</summary>
	static bool Touch(Element e, Point at, SKMouseButton button, SKTouchAction? only = null)
	{
		if (e is not SKCanvasView { EnableTouchEvents: true } canvas) return false;
		var point = new SKPoint((float)at.X, (float)at.Y);
		foreach (var action in only is { } a ? [a] : new[] { SKTouchAction.Pressed, SKTouchAction.Released })
			canvas.SendTouch(new SKTouchEventArgs(action, button, point, action != SKTouchAction.Released));
		return true;
	}

	/// <summary>Paints an SKCanvasView at its laid-out size into a PNG file (the stand-in's Snapshot).</summary>
	public static string? Draw(Element e, string arg)
	{
		var (target, _, words) = Target(e, arg);
		e = target;
		string file = Commands.Unquote(string.Join(" ", words));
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
		// A punctuation key the program names by its character only (- = ...): a key without a name here, with that character.
		char keyChar = name.Length == 1 && (char.IsPunctuation(name[0]) || char.IsSymbol(name[0])) ? name[0] : '\0';
		KeyboardKeys key = default;
		if (keyChar == '\0' && (!Enum.TryParse(name, true, out key) || int.TryParse(name, out _))) return $"no key \"{words[0]}\"";
		KeyboardModifiers modifiers = default;
		foreach (var m in words.Skip(1))
			modifiers |= m.ToLowerInvariant() switch
			{
				"ctrl" or "control" => KeyboardModifiers.Ctrl, "shift" => KeyboardModifiers.Shift, "alt" => KeyboardModifiers.Alt,
				"cmd" or "command" => KeyboardModifiers.Command, _ => throw new ArgumentException($"no modifier \"{m}\" (ctrl shift alt cmd)"),
			};
		KeyboardBehavior.SendKey(key, modifiers, keyChar, onPage.Contains);
		return null;
	}
}
