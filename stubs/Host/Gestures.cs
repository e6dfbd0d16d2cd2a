// Host stand-in (the platform's part on Linux): what a user's mouse and keyboard do to one element, delivered the
// way a platform handler delivers it. Hooks into other stand-ins are found by the real packages' member names, so
// the host builds without them:
//  - SKCanvasView (SkiaSharp.Views.Maui): OnPaintSurface(SKPaintSurfaceEventArgs) paints into a surface the host
//    gives (draw), OnTouch(SKTouchEventArgs) takes a touch when EnableTouchEvents is on (tap); OnCanvasSizeChanged(SKSizeI).
//  - KeyboardBehavior (Plugin.Maui.KeyListener): its KeyDown / KeyUp events get a KeyPressedEventArgs with Key
//    (KeyboardKeys) and Modifiers (KeyboardModifiers) set (key).

using System.Reflection;
using SkiaSharp;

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
		var texts = Commands.Items(e).Select(i => i.Text).ToList();
		int index = texts.IndexOf(arg);
		if (index < 0) index = texts.FindIndex(t => string.Equals(t, arg, StringComparison.OrdinalIgnoreCase));
		if (index < 0 && int.TryParse(arg, out int i) && i >= 0 && i < texts.Count) index = i;
		if (index < 0 && texts.Count(t => t.Contains(arg, StringComparison.OrdinalIgnoreCase)) == 1)
			index = texts.FindIndex(t => t.Contains(arg, StringComparison.OrdinalIgnoreCase));
		if (index < 0) return $"no item \"{arg}\" ({texts.Count} items)";
		switch (e)
		{
			case Picker p: p.SelectedIndex = index; return null;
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

	/// <summary>A tap at (x, y) in the element: a touch to a canvas view, then the tap gestures of it or its parents.</summary>
	public static string? Tap(Element e, string arg)
	{
		var xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
		var ve = e as VisualElement;
		var point = xy.Length >= 2 ? new Point(xy[0], xy[1]) : new Point(Math.Max(ve?.Width ?? 0, 0) / 2, Math.Max(ve?.Height ?? 0, 0) / 2);
		bool done = Touch(e, point);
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

	/// <summary>Touch on an SKCanvasView (the stand-in's OnTouch), as its handler delivers it: pressed, then released.</summary>
	static bool Touch(Element e, Point at)
	{
		var onTouch = Method(e.GetType(), "OnTouch", "SKTouchEventArgs");
		if (onTouch == null || e.GetType().GetProperty("EnableTouchEvents")?.GetValue(e) is false) return false;
		var argsType = onTouch.GetParameters()[0].ParameterType;
		var ctor = argsType.GetConstructors().First(c => c.GetParameters().Length == 4 && c.GetParameters()[1].ParameterType.IsEnum);
		var action = ctor.GetParameters()[1].ParameterType;
		foreach (var name in new[] { "Pressed", "Released" })
			onTouch.Invoke(e, [ctor.Invoke([0L, Enum.Parse(action, name), new SKPoint((float)at.X, (float)at.Y), name == "Pressed"])]);
		return true;
	}

	/// <summary>Paints an SKCanvasView into a PNG file through the stand-in's OnPaintSurface, as its handler paints it.</summary>
	public static string? Draw(Element e, string arg)
	{
		var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length == 0) return "draw needs a file name";
		var paint = Method(e.GetType(), "OnPaintSurface", "SKPaintSurfaceEventArgs");
		if (paint == null) return $"{e.GetType().Name} has no OnPaintSurface (not an SKCanvasView)";
		var ve = e as VisualElement;
		int w = parts.Length >= 3 ? int.Parse(parts[1]) : Size(ve?.Width, ve?.WidthRequest, 800);
		int h = parts.Length >= 3 ? int.Parse(parts[2]) : Size(ve?.Height, ve?.HeightRequest, 600);
		var info = new SKImageInfo(w, h);
		Method(e.GetType(), "OnCanvasSizeChanged", "SKSizeI")?.Invoke(e, [new SKSizeI(w, h)]);
		using var surface = SKSurface.Create(info);
		var argsType = paint.GetParameters()[0].ParameterType;
		var ctor = argsType.GetConstructors().First(c => c.GetParameters() is { Length: >= 2 } p && p[0].ParameterType == typeof(SKSurface));
		object[] values = ctor.GetParameters().Length == 2 ? [surface, info] : [surface, info, info];
		paint.Invoke(e, [ctor.Invoke(values)]);
		surface.Canvas.Flush();
		using var image = surface.Snapshot();
		using var data = image.Encode(SKEncodedImageFormat.Png, 100);
		using (var file = File.Create(parts[0])) data.SaveTo(file);
		Out.Line($"drawn: {Path.GetFullPath(parts[0])} {w}x{h}");
		return null;
	}

	static int Size(double? actual, double? request, int fallback) =>
		actual > 0 ? (int)actual.Value : request > 0 ? (int)request.Value : fallback;

	static MethodInfo? Method(System.Type type, string name, string parameterType)
	{
		for (var t = type; t != null; t = t.BaseType)
			foreach (var m in t.GetMethods(Any | BindingFlags.DeclaredOnly))
				if ((m.Name == name || m.Name.EndsWith("." + name)) && m.GetParameters() is { Length: 1 } p && p[0].ParameterType.Name == parameterType)
					return m;
		return null;
	}

	/// <summary>A key press (down, then up) to the KeyboardBehavior of the top page or its elements.</summary>
	public static string? Key(Page page, string rest)
	{
		var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0) return "key needs a key name";
		var behaviors = Commands.Tree(page).OfType<VisualElement>().SelectMany(v => v.Behaviors)
			.Where(b => b.GetType().Name == "KeyboardBehavior").ToList();
		if (behaviors.Count == 0) return $"no KeyboardBehavior listens on {page.GetType().Name}";
		foreach (var behavior in behaviors)
			foreach (var ev in new[] { "KeyDown", "KeyUp" })
			{
				var info = behavior.GetType().GetEvent(ev);
				if (info == null) continue;
				var argsType = info.EventHandlerType!.GetMethod("Invoke")!.GetParameters()[1].ParameterType;
				var args = Activator.CreateInstance(argsType, nonPublic: true)!;
				string? error = SetEnum(args, ["Key", "Keys"], [words[0]]) ?? SetEnum(args, ["Modifiers"], words.Skip(1).ToArray());
				if (error != null) return error;
				var raise = Method(behavior.GetType(), "Raise" + ev, argsType.Name) ?? Method(behavior.GetType(), "On" + ev, argsType.Name);
				if (raise != null) raise.Invoke(behavior, [args]);
				else (FindField(behavior.GetType(), ev)?.GetValue(behavior) as Delegate)?.DynamicInvoke(behavior, args);
			}
		return null;
	}

	static readonly Dictionary<string, string[]> aliases = new(StringComparer.OrdinalIgnoreCase)
	{
		["enter"] = ["Enter", "Return"], ["return"] = ["Return", "Enter"], ["esc"] = ["Escape"], ["del"] = ["Delete"],
		["ctrl"] = ["Control", "Ctrl"], ["control"] = ["Control", "Ctrl"], ["alt"] = ["Alt", "Option"],
		["cmd"] = ["Command", "Meta", "Windows"], ["win"] = ["Windows", "Meta", "Command"], ["shift"] = ["Shift"],
	};

	/// <summary>Sets an enum property (flags are or-ed) from names, trying the usual spellings.</summary>
	static string? SetEnum(object target, string[] properties, string[] names)
	{
		var prop = properties.Select(p => target.GetType().GetProperty(p, Any)).FirstOrDefault(p => p?.PropertyType.IsEnum == true);
		if (prop == null) return names.Length == 0 ? null : $"{target.GetType().Name} has no {properties[0]}";
		long value = 0;
		foreach (var name in names)
		{
			var tries = (aliases.TryGetValue(name, out var a) ? a : []).Concat([name, "D" + name, "Number" + name, "Digit" + name]);
			var hit = tries.Where(t => !t.All(char.IsDigit)).Select(t => Enum.TryParse(prop.PropertyType, t, true, out var v) ? v : null).FirstOrDefault(v => v != null);
			if (hit == null) return $"no key \"{name}\" in {prop.PropertyType.Name}";
			value |= Convert.ToInt64(hit);
		}
		object boxed = Enum.ToObject(prop.PropertyType, value);
		if (prop.SetMethod != null) prop.SetValue(target, boxed);
		else FindField(target.GetType(), $"<{prop.Name}>k__BackingField")?.SetValue(target, boxed);
		return null;
	}

	static FieldInfo? FindField(System.Type type, string name)
	{
		for (var t = type; t != null; t = t.BaseType)
			if (t.GetField(name, Any | BindingFlags.DeclaredOnly) is { } f) return f;
		return null;
	}
}
