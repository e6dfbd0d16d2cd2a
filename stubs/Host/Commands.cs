// Host stand-in (the platform's part on Linux): the user's hands and eyes. Reads typed commands on standard input,
// one a line, does what a user would do on the top window's top page, popup or dialog, and prints what is shown.
// Each command's output ends with a line "ok" or "error: ...".
// Elements are found by name (x:Name, i.e. the page's generated field, or StyleId / AutomationId), else by their text
// (TEXT#N: the N-th element showing that text).

using System.Collections;
using System.Reflection;
using Microsoft.Maui.Controls.Internals;

namespace Host;

public sealed class Commands(Platform platform)
{
	const int WaitForDefault = 15000;
	volatile bool busy;

	public bool Busy => busy;

	public void ReadAll()
	{
		Out.Line("ready");
		string? line;
		while ((line = Console.In.ReadLine()) != null)
		{
			line = line.Trim();
			if (line == "" || line.StartsWith('#')) continue;
			if (Console.IsInputRedirected) Out.Line("> " + line);
			busy = true;
			string result;
			try { result = Execute(line); }
			catch (Exception ex) { result = "error: " + Out.Esc((ex is TargetInvocationException { InnerException: { } i } ? i : ex).Message); }
			Out.Line(result);
			busy = false;
			if (platform.Loop.IsStopped) return;
		}
		try { platform.Loop.Invoke(() => { platform.Quit(); return 0; }); } catch (InvalidOperationException) { }
	}

	string Execute(string line)
	{
		int space = line.IndexOf(' ');
		string command = (space < 0 ? line : line[..space]).ToLowerInvariant();
		string rest = space < 0 ? "" : line[(space + 1)..].Trim();
		switch (command)
		{
			case "wait":
				Thread.Sleep(int.TryParse(rest, out int ms) ? ms : 1000);
				Settle();
				return "ok";
			case "waitfor":
				return WaitFor(rest);
			case "quit":
				platform.Loop.Invoke(() => { platform.Quit(); return 0; });
				return "ok";
		}
		string result = platform.Loop.Invoke(() =>
		{
			platform.Sync();
			return OnUi(command, rest);
		});
		Settle();
		if (!platform.Loop.IsStopped) platform.Loop.Invoke(() => { platform.Sync(); return 0; });
		return result;
	}

	/// <summary>Lets the UI thread run what the command started until it is idle.</summary>
	void Settle()
	{
		var until = DateTime.UtcNow.AddSeconds(2);
		int quiet = 0;
		while (quiet < 3 && DateTime.UtcNow < until && !platform.Loop.IsStopped)
		{
			Thread.Sleep(15);
			quiet = platform.Loop.IsIdle ? quiet + 1 : 0;
		}
	}

	/// <summary>Waits until a line that `show` would print contains the text (quoted, a timeout in ms may follow).</summary>
	string WaitFor(string rest)
	{
		int timeout = WaitForDefault;
		string text = rest;
		if (rest.StartsWith('"') && rest.LastIndexOf('"') > 0)
		{
			int end = rest.LastIndexOf('"');
			text = rest[1..end];
			if (int.TryParse(rest[(end + 1)..].Trim(), out int t)) timeout = t;
		}
		var until = DateTime.UtcNow.AddMilliseconds(timeout);
		while (true)
		{
			if (platform.Loop.Invoke(() => { platform.Sync(); return Shown().Any(s => s.Contains(text)); })) return "ok";
			if (DateTime.UtcNow > until) return $"error: \"{Out.Esc(text)}\" not shown after {timeout} ms";
			Thread.Sleep(100);
		}
	}

	/// <summary>Every text the user sees now: window and page titles, the open dialog, the top page's elements, menus.</summary>
	IEnumerable<string> Shown()
	{
		var lines = new List<string>();
		Show(lines.Add);
		return lines;
	}

	string OnUi(string command, string rest)
	{
		var window = platform.TopWindow;
		if (window == null) return "error: no window is open";
		switch (command)
		{
			case "show": Show(Out.Line); return "ok";
			case "answer": return Result(platform.Dialogs.Answer(Unquote(rest)));
			case "pickfile":
				return platform.Files.Answer(rest.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Unquote).ToArray())
					? "ok" : "error: no file picker is open";
			case "window":
				if (rest == "") { for (int i = 0; i < platform.Windows.Count; i++) Out.Line(WindowLine(platform.Windows[i], i)); return "ok"; }
				var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (!int.TryParse(words[0], out int n) || n < 0 || n >= platform.Windows.Count) return "error: no window " + words[0];
				if (words.Length == 1) { platform.Activate(n); return "ok"; }
				// window N W H [X Y]: the user resizes (and moves) the window.
				var v = words[1..].Select(w => double.TryParse(w, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToArray();
				if (v.Length is not (2 or 4) || v.Any(double.IsNaN)) return "error: window N W H [X Y]";
				var target = platform.Windows[n];
				platform.Frame(n, new Rect(v.Length == 4 ? v[2] : target.X, v.Length == 4 ? v[3] : target.Y, v[0], v[1]));
				return "ok";
		}
		if (command is not ("close" or "menu" or "key" or "click" or "type" or "check" or "pick" or "tap" or "drag" or "hover" or "draw" or "outside"))
			return "error: unknown command " + command;
		if (platform.Dialogs.Current is { } d) return $"error: {d.Kind} \"{Out.Esc(d.Title)}\" is open: answer it first";
		if (platform.Files.IsOpen) return "error: a file picker is open: pickfile first";
		if (command == "close") { platform.CloseWindow(window); return "ok"; }
		var page = Platform.TopPage(window);
		if (command == "menu") return Menu(window, page, rest);
		if (page == null) return "error: the window shows no page";
		if (command == "outside")
			return page is not CommunityToolkit.Maui.Views.PopupPage popup ? "error: no popup is shown"
				: popup.TapOutsideAsync() is { IsCompleted: true, Result: false } ? "error: the popup stays open" : "ok";
		if (command == "key") return Result(Gestures.Key(page, rest));
		var (name, arg) = Split(rest);
		var element = Find(page, name);
		if (element == null) return $"error: no element \"{name}\" on {page.GetType().Name}";
		if (command != "draw")
		{
			if (element is VisualElement { IsEnabled: false } || element is MenuItem { IsEnabled: false }) return $"error: {name} is disabled";
			if (!Visible(element)) return $"error: {name} is not visible";
		}
		return command switch
		{
			"click" => Result(Gestures.Click(element)),
			"type" => Result(Gestures.Type(element, arg)),
			"check" => Result(Gestures.Check(element, arg)),
			"pick" => Result(Gestures.Pick(element, arg)),
			"tap" => Result(Gestures.Tap(element, arg)),
			"drag" => Result(Gestures.Drag(element, arg)),
			"hover" => Result(Gestures.Hover(element, arg)),
			_ => Result(Gestures.Draw(element, arg)),
		};
	}

	static string Result(string? error) => error == null ? "ok" : "error: " + error;

	static (string, string) Split(string rest)
	{
		int space = rest.StartsWith('"') && rest.IndexOf('"', 1) is > 0 and var close ? rest.IndexOf(' ', close) : rest.IndexOf(' ');
		return space < 0 ? (rest, "") : (rest[..space], rest[(space + 1)..]);
	}

	internal static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;

	// ---- show ----

	string WindowLine(Window w, int i) =>
		$"window: {i} \"{Out.Esc(w.Title)}\" {w.GetType().Name}{(w == platform.TopWindow ? " top" : "")} size={platform.WindowSize(w).Width}x{platform.WindowSize(w).Height} at={w.X},{w.Y}";

	void Show(Action<string> line)
	{
		var window = platform.TopWindow;
		if (window == null) { line("window: none"); return; }
		line(WindowLine(window, platform.Windows.Count - 1));
		var page = Platform.TopPage(window);
		int modal = window.Navigation.ModalStack.Count;
		string route = window.Page is Shell shell ? " route=" + shell.CurrentState?.Location : "";
		line($"page: {page?.GetType().Name} \"{Out.Esc(page?.Title)}\"{route}{(modal > 0 ? " modal=" + modal : "")}");
		if (platform.Dialogs.Current is { } d) line("dialog: " + d.Text);
		if (platform.Files.IsOpen) line("dialog: filepicker");
		foreach (var (path, item) in MenuItems(window))
			line($"menu: {path} enabled={YesNo(Enabled(item))}");
		if (page == null) return;
		var names = Names(page);
		foreach (var (path, item) in ContextMenus(page, names))
			line($"context: {path} enabled={YesNo(Enabled(item))}");
		foreach (var e in Tree(page).Skip(1))
		{
			names.TryGetValue(e, out var name);
			string? text = Text(e);
			if ((name == null && string.IsNullOrEmpty(text) && e is not ActivityIndicator && !Items(e).Any()) || e is MenuItem) continue;
			line($"el: name={name ?? "-"} type={e.GetType().Name}" + (text == null ? "" : $" text=\"{Out.Esc(text)}\"")
				+ Extra(e) + (e is VisualElement { Width: >= 0 } v ? $" size={v.Width:0.#}x{v.Height:0.#}" : "") + $" enabled={YesNo(e is not VisualElement { IsEnabled: false })} visible={YesNo(Visible(e))}");
			int n = 0;
			foreach (var (item, selected) in Items(e))
				if (n++ < 100) line($"item: name={name ?? "-"} {n - 1} \"{Out.Esc(item)}\"{(selected ? " selected" : "")}");
		}
	}

	static string YesNo(bool b) => b ? "yes" : "no";

	static bool Visible(Element e)
	{
		for (Element? p = e; p != null && p is not Page; p = p.Parent)
			if (p is VisualElement { IsVisible: false }) return false;
		return true;
	}

	/// <summary>All elements under a root, depth first, as the visual tree holds them.</summary>
	internal static IEnumerable<Element> Tree(Element root)
	{
		yield return root;
		foreach (var child in ((IVisualTreeElement)root).GetVisualChildren())
			if (child is Element e)
				foreach (var d in Tree(e)) yield return d;
	}

	/// <summary>Names: the x:Name fields of the page and its own controls, then StyleId / AutomationId.</summary>
	internal static Dictionary<Element, string> Names(Page page)
	{
		var names = new Dictionary<Element, string>();
		var tree = Tree(page).ToList();
		foreach (var owner in tree.Where(e => e == page || !e.GetType().Assembly.GetName().Name!.StartsWith("Microsoft.Maui")))
			for (var t = owner.GetType(); t != null && t != typeof(Element) && !t.Assembly.GetName().Name!.StartsWith("Microsoft.Maui"); t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!f.Name.Contains('<') && f.GetValue(owner) is Element value && value != owner)
						names.TryAdd(value, f.Name);
		foreach (var e in tree)
		{
			if (!string.IsNullOrEmpty(e.StyleId)) names.TryAdd(e, e.StyleId);
			else if (e is VisualElement { AutomationId: { Length: > 0 } id }) names.TryAdd(e, id);
		}
		return names;
	}

	static Element? Find(Page page, string name)
	{
		name = Unquote(name);
		var tree = Tree(page).ToList();
		var byName = Names(page).Where(kv => kv.Value == name).Select(kv => kv.Key)
			.FirstOrDefault(e => e is MenuItem || tree.Contains(e));
		// TEXT#N: the N-th shown element with that text (for texts shown more than once).
		int hash = name.LastIndexOf('#');
		if (byName == null && hash > 0 && int.TryParse(name[(hash + 1)..], out int nth) && nth > 0)
			return tree.Where(e => Text(e) == name[..hash] && Visible(e)).Skip(nth - 1).FirstOrDefault();
		return byName ?? tree.FirstOrDefault(e => Text(e) == name && Visible(e) && e is not Label)
			?? tree.FirstOrDefault(e => Text(e) == name && Visible(e));
	}

	/// <summary>
	/// Dates and times come out in fixed yyyy-MM-dd and hh:mm forms whatever the picker's Format is
	/// set to, while a MAUI DatePicker or TimePicker displays its value in that Format.
	/// </summary>
	internal static string? Text(Element e) => e switch
	{
		Label l => l.FormattedText?.ToString() ?? l.Text,
		Button b => b.Text,
		InputView i => i.Text,
		RadioButton r => r.Content?.ToString(),
		Picker p => p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : null,
		DatePicker dp => $"{dp.Date:yyyy-MM-dd}",
		TimePicker tp => $"{tp.Time:hh\\:mm}",
		MenuItem m => m.Text,
		Page pg => pg.Title,
		Span s => s.Text,
		_ => e.GetType().GetProperty("Text", typeof(string))?.GetValue(e) as string,
	};

	static string Extra(Element e) => e switch
	{
		CheckBox c => " checked=" + (c.IsChecked ? "on" : "off"),
		Switch s => " checked=" + (s.IsToggled ? "on" : "off"),
		RadioButton r => " checked=" + (r.IsChecked ? "on" : "off"),
		InputView { Placeholder: { Length: > 0 } p } => $" placeholder=\"{Out.Esc(p)}\"",
		Slider s => $" value={s.Value}",
		Stepper s => $" value={s.Value}",
		ProgressBar p => $" value={p.Progress}",
		ActivityIndicator a => " running=" + YesNo(a.IsRunning),
		Image i => $" source=\"{Out.Esc(i.Source?.ToString())}\"",
		_ => "",
	};

	/// <summary>The items a list shows: their text (the item template filled with the item) and whether selected.</summary>
	internal static IEnumerable<(string Text, bool Selected)> Items(Element e)
	{
		switch (e)
		{
			case Picker p:
				for (int i = 0; i < p.Items.Count; i++) yield return (p.Items[i], i == p.SelectedIndex);
				yield break;
			case ListView lv:
				var cells = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
				// Only the first 100 cells are listed, though the ListView itself holds every item
				// and lets the user scroll to it.
				for (int i = 0; i < cells.Count && i < 100; i++)
				{
					var cell = cells[i];
					string text = cell switch { TextCell t => t.Text + (string.IsNullOrEmpty(t.Detail) ? "" : " | " + t.Detail), ViewCell v => TextsOf(v.View), _ => cell.BindingContext?.ToString() ?? "" };
					yield return (text, cell.BindingContext != null && Equals(cell.BindingContext, lv.SelectedItem));
				}
				yield break;
		}
		var source = e.GetType().GetProperty("ItemsSource")?.GetValue(e) as IEnumerable;
		if (source == null) yield break;
		var template = e.GetType().GetProperty("ItemTemplate")?.GetValue(e) as DataTemplate;
		object? selected = e.GetType().GetProperty("SelectedItem")?.GetValue(e);
		var many = (e as SelectableItemsView)?.SelectedItems ?? e.GetType().GetProperty("SelectedItems")?.GetValue(e) as IList<object>;
		int n = 0;
		foreach (var item in source)
		{
			// As with ListView, the listing stops after 100 items even when ItemsSource holds
			// more.
			if (n++ >= 100) yield break;
			yield return (ItemText(e, template, item), Equals(item, selected) || many?.Contains(item) == true);
		}
	}

	static string ItemText(Element owner, DataTemplate? template, object? item)
	{
		try
		{
			if (template is DataTemplateSelector selector) template = selector.SelectTemplate(item, owner);
			var content = template?.CreateContent();
			if (content is ViewCell vc) content = vc.View;
			if (content is View view)
			{
				view.BindingContext = item;
				string text = TextsOf(view);
				if (text != "") return text;
			}
		}
		catch (Exception) { }
		return item?.ToString() ?? "";
	}

	static string TextsOf(Element? view) =>
		view == null ? "" : string.Join(" | ", Tree(view).Where(x => x is not Layout).Select(Text).Where(t => !string.IsNullOrEmpty(t)));

	// ---- menus ----

	static IEnumerable<(string Path, IMenuElement Item)> MenuItems(Window window)
	{
		IEnumerable<IMenuBarItem>? bar = ((IMenuBarElement)window).MenuBar;
		if (bar == null || !bar.Any())
			bar = (window.Page is Shell s ? s.CurrentPage?.MenuBarItems ?? s.MenuBarItems : window.Page?.MenuBarItems)?.Cast<IMenuBarItem>();
		foreach (var top in bar ?? [])
			foreach (var x in MenuItems(top.Text, top)) yield return x;
	}

	static IEnumerable<(string, IMenuElement)> MenuItems(string path, IEnumerable<IMenuElement> items)
	{
		foreach (var item in items)
		{
			if (item is IMenuFlyoutSeparator) continue;
			string p = path + "/" + item.Text;
			if (item is IMenuFlyoutSubItem sub) foreach (var x in MenuItems(p, sub)) yield return x;
			else yield return (p, item);
		}
	}

	static bool Enabled(IMenuElement item)
	{
		for (Element? e = item as Element; e != null; e = e.Parent)
			if (e is MenuItem { IsEnabled: false } || e is MenuBarItem { IsEnabled: false }) return false;
		return true;
	}

	/// <summary>Right-click menus (FlyoutBase.ContextFlyout) of the page's named elements, as "name/item".</summary>
	static IEnumerable<(string Path, IMenuElement Item)> ContextMenus(Page page, Dictionary<Element, string> names) =>
		names.Where(kv => kv.Key is BindableObject b && FlyoutBase.GetContextFlyout(b) is MenuFlyout && Visible(kv.Key))
			.SelectMany(kv => MenuItems(kv.Value, (MenuFlyout)FlyoutBase.GetContextFlyout(kv.Key)));

	/// <summary>Chooses a menu bar item by path (File/New Patient), or a right-click menu item (element/item).</summary>
	static string Menu(Window window, Page? page, string path)
	{
		static string Clean(string s) => string.Join("/", s.Split('/').Select(x => x.Replace("_", "").Replace("&", "").Trim()));
		var all = MenuItems(window).Concat(page == null ? [] : ContextMenus(page, Names(page)));
		var hit = all.FirstOrDefault(m => string.Equals(Clean(m.Path), Clean(path), StringComparison.OrdinalIgnoreCase));
		if (hit.Item == null) return $"error: no menu item {path}";
		if (!Enabled(hit.Item)) return $"error: menu item {path} is disabled";
		hit.Item.Clicked();
		return "ok";
	}
}
