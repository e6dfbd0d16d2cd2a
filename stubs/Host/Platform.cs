// Host stand-in (the platform's part on Linux): the UI thread with its dispatcher, timers and synchronization
// context; minimal element handlers with a MauiContext; the Application and its windows; alerts, prompts and
// action sheets (answered by typed commands) through the keyed services MAUI's AlertManager reads.

using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace Host;

/// <summary>The one UI thread: a work queue run by Main's thread; the dispatcher and its provider.</summary>
public sealed class UiLoop : IDispatcherProvider, IDispatcher
{
	readonly BlockingCollection<Action> queue = new();
	readonly Thread thread = Thread.CurrentThread;
	int idle;

	public bool IsDispatchRequired => Thread.CurrentThread != thread;
	public bool IsIdle => idle == 1 && queue.Count == 0;
	public bool IsStopped => queue.IsAddingCompleted;

	public bool Dispatch(Action action)
	{
		try { queue.Add(action); return true; }
		catch (InvalidOperationException) { return false; }
	}

	public bool DispatchDelayed(TimeSpan delay, Action action)
	{
		Task.Delay(delay).ContinueWith(_ => Dispatch(action));
		return true;
	}

	public IDispatcherTimer CreateTimer() => new UiTimer(this);

	public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

	/// <summary>Runs the queue on this thread until Stop.</summary>
	public void Run()
	{
		DispatcherProvider.SetCurrent(this);
		SynchronizationContext.SetSynchronizationContext(new UiContext(this));
		while (true)
		{
			idle = 1;
			if (!queue.TryTake(out var action, Timeout.Infinite)) break;
			idle = 0;
			try { action(); }
			catch (Exception ex) { Unhandled(ex); }
		}
	}

	public void Stop() => queue.CompleteAdding();

	/// <summary>Runs a function on the UI thread and waits for its result (for the command reader).</summary>
	public T Invoke<T>(Func<T> func)
	{
		if (!IsDispatchRequired) return func();
		var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
		if (!Dispatch(() => { try { done.SetResult(func()); } catch (Exception ex) { done.SetException(ex); } }))
			throw new InvalidOperationException("the program has ended");
		return done.Task.GetAwaiter().GetResult();
	}

	public static void Unhandled(Exception ex)
	{
		if (ex is TargetInvocationException { InnerException: not null } tie) ex = tie.InnerException;
		Out.Line($"unhandled: {ex.GetType().Name}: {Out.Esc(ex.Message)}");
		Console.Error.WriteLine(ex);
	}
}

/// <summary>Async continuations of the UI thread come back to the UI thread, as on the platforms.</summary>
sealed class UiContext(UiLoop loop) : SynchronizationContext
{
	public override void Post(SendOrPostCallback d, object? state) => loop.Dispatch(() => d(state));
	public override void Send(SendOrPostCallback d, object? state) => loop.Invoke(() => { d(state); return 0; });
	public override SynchronizationContext CreateCopy() => this;
}

/// <summary>A dispatcher timer: ticks on the UI thread; the next interval starts when a tick has run.</summary>
sealed class UiTimer : IDispatcherTimer
{
	static readonly HashSet<UiTimer> running = new();
	readonly UiLoop loop;
	readonly Timer timer;
	TimeSpan interval;
	int generation;

	public UiTimer(UiLoop loop)
	{
		this.loop = loop;
		timer = new Timer(_ => Fire());
	}

	public TimeSpan Interval
	{
		get => interval;
		set { interval = value; if (IsRunning) Arm(); }
	}
	public bool IsRepeating { get; set; } = true;
	public bool IsRunning { get; private set; }
	public event EventHandler? Tick;

	public void Start()
	{
		if (IsRunning) return;
		IsRunning = true;
		lock (running) running.Add(this);
		Arm();
	}

	public void Stop()
	{
		if (!IsRunning) return;
		IsRunning = false;
		generation++;
		timer.Change(Timeout.Infinite, Timeout.Infinite);
		lock (running) running.Remove(this);
	}

	void Arm()
	{
		generation++;
		timer.Change(interval < TimeSpan.Zero ? TimeSpan.Zero : interval, Timeout.InfiniteTimeSpan);
	}

	void Fire()
	{
		int g = generation;
		loop.Dispatch(() =>
		{
			if (!IsRunning || g != generation) return;
			if (!IsRepeating) Stop();
			try { Tick?.Invoke(this, EventArgs.Empty); }
			finally { if (IsRunning && g == generation) Arm(); }
		});
	}
}

/// <summary>The element handler every application, window and page gets: no platform view, only a MauiContext.</summary>
sealed class HostHandler(IMauiContext context, Action<IElement, string, object?>? invoke = null) : IViewHandler
{
	public object? PlatformView { get; } = new();
	public IElement? VirtualView { get; private set; }
	public IMauiContext? MauiContext { get; private set; } = context;
	public bool HasContainer { get; set; }
	public object? ContainerView => null;
	IView? IViewHandler.VirtualView => VirtualView as IView;

	public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
	public void SetVirtualView(IElement view) => VirtualView = view;
	public void UpdateValue(string property) { }
	public void Invoke(string command, object? args = null) { if (VirtualView != null) invoke?.Invoke(VirtualView, command, args); }
	public Size GetDesiredSize(double widthConstraint, double heightConstraint) =>
		VirtualView is IView view ? Measuring.Desired(view, widthConstraint, heightConstraint) : Size.Zero;
	public void PlatformArrange(Rect frame) { if (VirtualView is ICrossPlatformLayout layout) layout.CrossPlatformArrange(new Rect(Point.Zero, frame.Size)); }

	public void DisconnectHandler()
	{
		var view = VirtualView;
		VirtualView = null;
		if (view?.Handler == this) view.Handler = null;
	}
}

/// <summary>The app's services, plus the keyed alert, action-sheet and prompt presenters MAUI's AlertManager asks for.</summary>
sealed class HostServices(IServiceProvider inner, Platform platform) : IServiceProvider, IKeyedServiceProvider
{
	public object? GetService(Type serviceType) =>
		serviceType == typeof(IServiceProvider) || serviceType == typeof(IKeyedServiceProvider) ? this : inner.GetService(serviceType);

	public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
	{
		"Microsoft.Maui.Controls.DisplayAlert" when serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) =>
			new Func<Page, AlertArguments, Task<bool>>(platform.Dialogs.Alert),
		"Microsoft.Maui.Controls.DisplayActionSheet" when serviceType == typeof(Func<Page, ActionSheetArguments, Task<string>>) =>
			new Func<Page, ActionSheetArguments, Task<string>>(platform.Dialogs.Sheet),
		"Microsoft.Maui.Controls.DisplayPrompt" when serviceType == typeof(Func<Page, PromptArguments, Task<string>>) =>
			new Func<Page, PromptArguments, Task<string>>(platform.Dialogs.Prompt),
		_ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
	};

	public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
		GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} keyed {serviceKey}");
}

/// <summary>The platform: builds the app, creates and closes windows, gives pages their handlers.</summary>
public sealed class Platform
{
	readonly Func<MauiApp> createApp;
	readonly List<(Window Window, IServiceScope Scope)> windows = new();
	IMauiContext appContext = null!;

	public Platform(UiLoop loop, Func<MauiApp> createApp)
	{
		Loop = loop;
		this.createApp = createApp;
		Dialogs = new Dialogs(this);
	}

	public UiLoop Loop { get; }
	public Dialogs Dialogs { get; }
	public HostFilePicker Files { get; } = new();
	public Application? App { get; private set; }
	public int ExitCode { get; private set; }
	public event Action? Started;

	/// <summary>Windows open, the active (top) one last.</summary>
	public IReadOnlyList<Window> Windows => windows.Select(w => w.Window).ToList();
	public Window? TopWindow => windows.Count > 0 ? windows[^1].Window : null;
	public Size WindowSize(Window w) => new(w.Width > 0 ? w.Width : 1280, w.Height > 0 ? w.Height : 800);

	/// <summary>What the platform does at launch: MauiApp, Application with its handler, then the first window.</summary>
	public void Start()
	{
		try
		{
			var mauiApp = createApp();
			appContext = new MauiContext(new HostServices(mauiApp.Services, this));
			var app = mauiApp.Services.GetRequiredService<IApplication>();
			App = app as Application;
			app.Handler = new HostHandler(appContext, Command);
			OpenWindow(null);
		}
		catch (Exception ex)
		{
			UiLoop.Unhandled(ex);
			Out.Line("error: the program did not start");
			ExitCode = 1;
			Loop.Stop();
			return;
		}
		Loop.Dispatch(() => Started?.Invoke());
	}

	/// <summary>
	/// Commands elements send their handler: the Application's OpenWindow, CloseWindow, ActivateWindow, Terminate;
	/// a view's InvalidateMeasure (a layout pass follows), a NavigationPage's RequestNavigation (shown, then finished),
	/// Focus / Unfocus and a scroll view's RequestScrollTo, as a
	/// platform view answers them; a window's display density (1).
	/// </summary>
	void Command(IElement element, string command, object? args)
	{
		switch (command)
		{
			case "OpenWindow": OpenWindow((args as OpenWindowRequest)?.State); break;
			case "CloseWindow": if (args is Window w) CloseWindow(w); break;
			case "ActivateWindow": if (args is Window a) Activate(a); break;
			case "Terminate": Quit(); break;
			case "InvalidateMeasure": RequestLayout(); break;
			case "RequestNavigation" when element is IStackNavigation stack && args is NavigationRequest request:
				Sync();
				Loop.Dispatch(() => stack.NavigationFinished(request.NavigationStack));
				break;
			case "RequestDisplayDensity": (args as RetrievePlatformValueRequest<float>)?.TrySetResult(1f); break;
			case "Focus" when element is IView view:
				if (focused != view && focused != null) focused.IsFocused = false;
				(focused = view).IsFocused = true;
				(args as FocusRequest)?.TrySetResult(true);
				break;
			case "Unfocus" when element is IView view:
				view.IsFocused = false;
				if (focused == view) focused = null;
				break;
			case "RequestScrollTo" when element is IScrollView scroll && args is ScrollToRequest to:
				scroll.HorizontalOffset = Math.Clamp(to.HorizontalOffset, 0, Math.Max(0, scroll.ContentSize.Width - scroll.Frame.Width));
				scroll.VerticalOffset = Math.Clamp(to.VerticalOffset, 0, Math.Max(0, scroll.ContentSize.Height - scroll.Frame.Height));
				scroll.ScrollFinished();
				break;
		}
	}

	IView? focused;

	void OpenWindow(IPersistedState? state)
	{
		var scope = appContext.Services.CreateScope();
		var context = new MauiContext(new HostServices(scope.ServiceProvider, this));
		var window = (Window)((IApplication)App!).CreateWindow(state == null ? new ActivationState(context) : new ActivationState(context, state));
		window.DescendantAdded += (_, e) => { if (e.Element is VisualElement v) Attach(v, context); };
		window.ModalPopped += (_, _) => Sync();
		window.Handler = new HostHandler(context, Command);
		windows.Add((window, scope));
		var size = WindowSize(window);
		// The window opens where it asks to be (X/Y), as a desktop places it.
		((IWindow)window).FrameChanged(new Rect(double.IsNaN(window.X) ? 0 : window.X, double.IsNaN(window.Y) ? 0 : window.Y, size.Width, size.Height));
		((IWindow)window).Created();
		Sync();
		Activate(window);
		Out.Line($"window: opened {windows.Count - 1} \"{Out.Esc(window.Title)}\"");
	}

	void Activate(Window window)
	{
		int i = windows.FindIndex(w => w.Window == window);
		if (i < 0) return;
		var entry = windows[i];
		var previous = TopWindow;
		if (previous != null && previous != window && previous.IsActivated) ((IWindow)previous).Deactivated();
		windows.RemoveAt(i);
		windows.Add(entry);
		if (!window.IsActivated) ((IWindow)window).Activated();
		Sync();
	}

	public void Activate(int index) { if (index >= 0 && index < windows.Count) Activate(windows[index].Window); }

	/// <summary>The user moves or resizes a window: the platform reports its new frame.</summary>
	public void Frame(int index, Rect frame)
	{
		((IWindow)windows[index].Window).FrameChanged(frame);
		RequestLayout();
	}

	public void CloseWindow(Window window)
	{
		int i = windows.FindIndex(w => w.Window == window);
		if (i < 0) return;
		var (_, scope) = windows[i];
		windows.RemoveAt(i);
		if (window.IsActivated) ((IWindow)window).Deactivated();
		((IWindow)window).Destroying();
		scope.Dispose();
		Dialogs.Drop(window);
		Out.Line($"window: closed \"{Out.Esc(window.Title)}\"");
		if (windows.Count == 0) { Out.Line("quit"); Loop.Stop(); }
		else Activate(windows[^1].Window);
	}

	/// <summary>Closing every window ends the program, as on a desktop.</summary>
	public void Quit()
	{
		while (windows.Count > 0) CloseWindow(windows[^1].Window);
	}

	/// <summary>Gives an element, its children and the pages it holds a handler, as the platform does when it shows them.</summary>
	void Attach(Element root, IMauiContext context)
	{
		foreach (var e in Commands.Tree(root))
			if (e is VisualElement v && v.Handler == null) v.Handler = new HostHandler(context, Command);
		switch (root)
		{
			case Shell shell:
				foreach (var item in shell.Items)
					foreach (var section in item.Items)
						foreach (var page in section.Stack.Skip(1)) Attach(page, context);
				break;
			case NavigationPage nav:
				foreach (var p in nav.Navigation.NavigationStack) Attach(p, context);
				LayOutBeforeLoaded(nav, context);
				break;
			case FlyoutPage fp: if (fp.Flyout != null) Attach(fp.Flyout, context); if (fp.Detail != null) Attach(fp.Detail, context); break;
			case TabbedPage tp: foreach (var p in tp.Children) Attach(p, context); break;
		}
	}

	readonly ConditionalWeakTable<NavigationPage, object> laidOutFirst = new();

	/// <summary>
	/// A platform lays a pushed page out before it raises the page's Loaded (WinUI: after the layout pass); MAUI
	/// raises Loaded as soon as the NavigationPage takes the page in. So the pages a NavigationPage takes in get
	/// their handlers and the window's size first (a handler that runs before MAUI's own).
	/// </summary>
	void LayOutBeforeLoaded(NavigationPage nav, IMauiContext context)
	{
		if (laidOutFirst.TryGetValue(nav, out _)) return;
		laidOutFirst.Add(nav, new());
		var children = ((IPageController)nav).InternalChildren;
		var field = typeof(ObservableCollection<Element>).GetField(nameof(children.CollectionChanged), BindingFlags.Instance | BindingFlags.NonPublic)!;
		NotifyCollectionChangedEventHandler first = (_, e) =>
		{
			foreach (var page in e.NewItems?.OfType<Page>() ?? [])
			{
				Attach(page, context);
				var size = nav.Window != null ? WindowSize(nav.Window) : new Size(nav.Width, nav.Height);
				((IView)page).Measure(size.Width, size.Height);
				((IView)page).Arrange(new Rect(Point.Zero, size));
			}
		};
		field.SetValue(children, Delegate.Combine(first, (Delegate?)field.GetValue(children)));
	}

	/// <summary>
	/// Brings every window up to date as its platform renderer would: the Shell's current content is created
	/// (ShellContent's template runs only when shown) and every element shown or stacked has a handler.
	/// </summary>
	public void Sync()
	{
		foreach (var (window, _) in windows.ToList())
		{
			var context = window.Handler?.MauiContext;
			if (context == null || window.Page == null) continue;
			if (window.Page is Shell shell)
			{
				if (shell.Handler == null) shell.Handler = new HostHandler(context, Command);
				if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content) content.GetOrCreateContent();
			}
			Attach(window.Page, context);
			foreach (var modal in window.Navigation.ModalStack) Attach(modal, context);
		}
		RequestLayout();
	}

	bool layoutPending;

	/// <summary>One layout pass soon, for all that asked: each shown page and modal page gets its window's size.</summary>
	void RequestLayout()
	{
		if (layoutPending) return;
		layoutPending = true;
		Loop.Dispatch(() =>
		{
			layoutPending = false;
			foreach (var (window, _) in windows.ToList())
			{
				var size = WindowSize(window);
				foreach (var page in new[] { window.Page, Shown(window.Page) }.Concat(window.Navigation.ModalStack.Select(Shown)))
					if (page is IView view && page.Handler != null)
					{
						view.Measure(size.Width, size.Height);
						view.Arrange(new Rect(Point.Zero, size));
					}
			}
		});
	}

	/// <summary>The page a user sees on top of a window: a modal page or popup, else the shown page.</summary>
	public static Page? TopPage(Window window)
	{
		var modal = window.Navigation.ModalStack;
		return modal.Count > 0 ? Shown(modal[^1]) : Shown(window.Page);
	}

	static Page? Shown(Page? page) => page switch
	{
		Shell shell => shell.CurrentPage,
		NavigationPage nav => Shown(nav.CurrentPage),
		FlyoutPage fp => Shown(fp.Detail),
		TabbedPage tp => Shown(tp.CurrentPage),
		_ => page,
	};
}

/// <summary>Alerts, prompts and action sheets: one shown at a time per program, the rest wait, as on the desktop.</summary>
public sealed class Dialogs(Platform platform)
{
	public sealed record Dialog(string Kind, Page Page, string Title, string Message, string? Accept, string? Cancel,
		string? Destruction, string[] Buttons, Action<string?> Finish, string? Initial = null)
	{
		public string Text => Kind switch
		{
			"sheet" => $"sheet: {Out.Esc(Title)} | cancel={Out.Esc(Cancel)} destruction={Out.Esc(Destruction)} | "
				+ string.Join(" ", Buttons.Select((b, i) => $"{i}={Out.Esc(b)}")),
			_ => $"{Kind}: {Out.Esc(Title)} | {Out.Esc(Message)} | accept={Out.Esc(Accept)} cancel={Out.Esc(Cancel)}"
				+ (Kind == "prompt" ? $" initial={Out.Esc(Initial)}" : ""),
		};
	}

	readonly List<Dialog> pending = new();

	public Dialog? Current => pending.Count > 0 ? pending[0] : null;

	public Task<bool> Alert(Page page, AlertArguments a)
	{
		var done = new TaskCompletionSource<bool>();
		Add(new Dialog("alert", page, a.Title, a.Message, a.Accept, a.Cancel, null, [], answer =>
			done.TrySetResult(a.Accept != null && answer == a.Accept)));
		return done.Task;
	}

	public Task<string> Sheet(Page page, ActionSheetArguments a)
	{
		var done = new TaskCompletionSource<string>();
		Add(new Dialog("sheet", page, a.Title, "", null, a.Cancel, a.Destruction, a.Buttons?.ToArray() ?? [], answer =>
			done.TrySetResult(answer!)));
		return done.Task;
	}

	public Task<string> Prompt(Page page, PromptArguments a)
	{
		var done = new TaskCompletionSource<string>();
		Add(new Dialog("prompt", page, a.Title, a.Message, a.Accept, a.Cancel, null, [], answer =>
			done.TrySetResult(answer!), a.InitialValue));
		return done.Task;
	}

	void Add(Dialog d)
	{
		pending.Add(d);
		if (pending.Count == 1) Out.Line(d.Text);
	}

	/// <summary>
	/// Answers the dialog shown. Alert: yes/accept/OK-text or no/cancel/cancel-text. Prompt: the text typed (the cancel
	/// button's text cancels). Sheet: a button's index or text, or the cancel/destruction text ("cancel" dismisses a
	/// sheet that has no cancel button).
	/// </summary>
	public string? Answer(string answer)
	{
		var d = Current;
		if (d == null) return "no alert, prompt or sheet is open";
		string? result;
		switch (d.Kind)
		{
			case "alert" when d.Accept == null:
				result = d.Cancel;
				break;
			case "alert":
				bool yes = Is(answer, d.Accept) || Is(answer, "yes") || Is(answer, "accept");
				bool no = Is(answer, d.Cancel) || Is(answer, "no") || Is(answer, "cancel");
				if (!yes && !no) return $"the alert's buttons are {d.Accept} / {d.Cancel}";
				result = yes ? d.Accept : d.Cancel;
				break;
			case "prompt":
				result = answer == d.Cancel ? null : answer;
				break;
			default:
				if (int.TryParse(answer, out int i) && i >= 0 && i < d.Buttons.Length) result = d.Buttons[i];
				else result = d.Buttons.Concat(new[] { d.Cancel, d.Destruction }).FirstOrDefault(b => b != null && Is(answer, b));
				// A sheet without a cancel button is dismissed (Esc, a click outside it): no choice.
				if (result == null && d.Cancel == null && Is(answer, "cancel")) break;
				if (result == null) return $"no button \"{answer}\" in the sheet";
				break;
		}
		Close(d, result);
		return null;
	}

	static bool Is(string answer, string? text) => text != null && string.Equals(answer.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase);

	void Close(Dialog d, string? result)
	{
		pending.Remove(d);
		d.Finish(result);
		if (Current != null) Out.Line(Current.Text);
	}

	/// <summary>A closed window takes its dialogs with it (they end as cancelled).</summary>
	public void Drop(Window window)
	{
		foreach (var d in pending.Where(d => d.Page.Window == window || d.Page.Window == null).ToList())
			Close(d, d.Kind == "sheet" ? d.Cancel : d.Kind == "alert" ? d.Cancel : null);
	}
}
