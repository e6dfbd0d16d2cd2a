// Host stand-in (the platform's part on Linux): the Essentials implementations the program calls, put in place
// through MAUI's own internal hooks (FileSystem.SetCurrent, Preferences.SetDefault, ... MainThread.SetCustomImplementation),
// as the platform's build of Microsoft.Maui.Essentials would have them.

using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Media;
using SkiaSharp;

namespace Host;

static class Essentials
{
	public static void Register(Platform platform, string data, string package)
	{
		Directory.CreateDirectory(data);
		Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(data, package));
		Set(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(data, "preferences.json")));
		Set(typeof(SecureStorage), "SetDefault", new HostSecureStorage(Path.Combine(data, "securestorage.json")));
		Set(typeof(AppInfo), "SetCurrent", new HostAppInfo());
		Set(typeof(DeviceDisplay), "SetCurrent", new HostDeviceDisplay());
		var launcher = new HostLauncher();
		Set(typeof(Launcher), "SetDefault", launcher);
		Set(typeof(Browser), "SetDefault", launcher);
		Set(typeof(Share), "SetDefault", new HostShare());
		Set(typeof(FilePicker), "SetDefault", platform.Files);
		CommunityToolkit.Maui.Storage.FileSaver.ChoosePath = async suggested => (await platform.Files.Ask("save " + suggested))?[0];
		CommunityToolkit.Maui.Storage.FolderPicker.ChooseFolder = async initial => (await platform.Files.Ask("folder " + initial))?[0];
		Set(typeof(Screenshot), "SetDefault", new HostScreenshot(platform));
		Set(typeof(Clipboard), "SetDefault", new HostClipboard());
		var loop = platform.Loop;
		typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
			.Invoke(null, [new Func<bool>(() => !loop.IsDispatchRequired), new Action<Action>(a => loop.Dispatch(a))]);
	}

	static void Set(Type facade, string hook, object implementation) =>
		facade.GetMethod(hook, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [implementation]);

	/// <summary>A small JSON file of named string values.</summary>
	internal sealed class Store(string file)
	{
		Dictionary<string, string>? values;

		public Dictionary<string, string> Values => values ??= File.Exists(file)
			? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new() : new();

		public void Save() => File.WriteAllText(file, JsonSerializer.Serialize(Values));
	}
}

sealed class HostFileSystem(string data, string package) : IFileSystem
{
	public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(data, "cache")).FullName;
	public string AppDataDirectory => data;

	public Task<Stream> OpenAppPackageFileAsync(string filename) =>
		Task.FromResult<Stream>(File.OpenRead(Path.Combine(package, filename.Replace('\\', '/'))));

	public Task<bool> AppPackageFileExistsAsync(string filename) =>
		Task.FromResult(File.Exists(Path.Combine(package, filename.Replace('\\', '/'))));
}

sealed class HostPreferences(string file) : IPreferences
{
	readonly Essentials.Store store = new(file);
	readonly object gate = new();

	static string Key(string key, string? shared) => shared == null ? key : shared + "/" + key;

	public bool ContainsKey(string key, string? sharedName = null) { lock (gate) return store.Values.ContainsKey(Key(key, sharedName)); }
	public void Remove(string key, string? sharedName = null) { lock (gate) { store.Values.Remove(Key(key, sharedName)); store.Save(); } }

	public void Clear(string? sharedName = null)
	{
		lock (gate)
		{
			foreach (var k in store.Values.Keys.Where(k => sharedName == null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList())
				store.Values.Remove(k);
			store.Save();
		}
	}

	/// <summary>
	/// Any value that JSON can serialize is stored here, while the platform's Preferences accepts
	/// only a fixed set of simple types and throws for others.
	/// </summary>
	public void Set<T>(string key, T value, string? sharedName = null)
	{
		lock (gate)
		{
			if (value == null) store.Values.Remove(Key(key, sharedName));
			else store.Values[Key(key, sharedName)] = JsonSerializer.Serialize(value);
			store.Save();
		}
	}

	public T Get<T>(string key, T defaultValue, string? sharedName = null)
	{
		lock (gate)
			return store.Values.TryGetValue(Key(key, sharedName), out var json) ? JsonSerializer.Deserialize<T>(json) ?? defaultValue : defaultValue;
	}
}

/// <summary>Secure storage as a plain file in the data folder (no keychain here).</summary>
sealed class HostSecureStorage(string file) : ISecureStorage
{
	readonly Essentials.Store store = new(file);
	readonly object gate = new();

	public Task<string?> GetAsync(string key) { lock (gate) return Task.FromResult(store.Values.TryGetValue(key, out var v) ? v : null); }
	public Task SetAsync(string key, string value) { lock (gate) { store.Values[key] = value; store.Save(); } return Task.CompletedTask; }
	public bool Remove(string key) { lock (gate) { bool r = store.Values.Remove(key); store.Save(); return r; } }
	public void RemoveAll() { lock (gate) { store.Values.Clear(); store.Save(); } }
}

/// <summary>The program's name and version, from the assembly of its Application.</summary>
sealed class HostAppInfo : IAppInfo
{
	static Assembly? App => Application.Current?.GetType().Assembly;

	public string PackageName => App?.GetName().Name ?? "PelriVan";
	public string Name => App?.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? PackageName;
	public string VersionString => Version.ToString();
	public Version Version => App?.GetName().Version ?? new Version(1, 0);
	public string BuildString => Version.Revision < 0 ? "0" : Version.Revision.ToString();
	/// <summary>
	/// Always light, whereas the platform reports the theme the user has chosen; ShowSettingsUI
	/// below likewise does nothing instead of opening the settings.
	/// </summary>
	public AppTheme RequestedTheme => AppTheme.Light;
	public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
	public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
	public void ShowSettingsUI() { }
}

sealed class HostDeviceDisplay : IDeviceDisplay
{
	public bool KeepScreenOn { get; set; }
	/// <summary>
	/// Fixed values: a 1920 by 1080 landscape display at density 1 and 60 Hz, whatever screen the
	/// machine has, whereas the platform's implementation reports the real display.
	/// </summary>
	public DisplayInfo MainDisplayInfo { get; } = new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60);
	/// <summary>
	/// Handlers are dropped, so this event never fires, unlike the platform's, which raises it when
	/// the display changes.
	/// </summary>
	public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

/// <summary>
/// Launcher and Browser: print "launched: URI". An http(s) address on this machine (loopback) is fetched as a
/// browser would, following redirects on loopback, so a sign-in page's redirect to the program's callback arrives.
/// </summary>
sealed class HostLauncher : ILauncher, IBrowser
{
	static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true });

	/// <summary>
	/// Every URI counts as openable and every open reports success, unlike the platform's launcher,
	/// which answers false when nothing on the system handles the URI.
	/// </summary>
	public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
	public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
	public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => OpenAsync(uri);

	public Task<bool> OpenAsync(OpenFileRequest request)
	{
		Out.Line($"launched: file {request.File?.FullPath}");
		return Task.FromResult(true);
	}

	public Task<bool> OpenAsync(Uri uri)
	{
		Out.Line($"launched: {uri.AbsoluteUri}");
		if (uri.Scheme is "http" or "https" && uri.IsLoopback) _ = Fetch(uri);
		return Task.FromResult(true);
	}

	static async Task Fetch(Uri uri)
	{
		try
		{
			for (int i = 0; i < 10 && uri.IsLoopback; i++)
			{
				using var response = await http.GetAsync(uri);
				Out.Line($"browser: {(int)response.StatusCode} {uri.AbsoluteUri}");
				if ((int)response.StatusCode is < 300 or > 399 || response.Headers.Location == null) return;
				uri = new Uri(uri, response.Headers.Location);
			}
			if (!uri.IsLoopback) Out.Line($"browser: not followed (not this machine) {uri.AbsoluteUri}");
		}
		catch (Exception ex) { Out.Line($"browser: failed {uri.AbsoluteUri}: {Out.Esc(ex.Message)}"); }
	}
}

sealed class HostShare : IShare
{
	public Task RequestAsync(ShareTextRequest request)
	{
		Out.Line($"shared: text {Out.Esc(request.Title)} | {Out.Esc(request.Text ?? request.Uri)}");
		return Task.CompletedTask;
	}

	public Task RequestAsync(ShareFileRequest request)
	{
		Out.Line($"shared: file {Out.Esc(request.Title)} | {request.File?.FullPath}");
		return Task.CompletedTask;
	}

	public Task RequestAsync(ShareMultipleFilesRequest request)
	{
		foreach (var f in request.Files ?? []) Out.Line($"shared: file {Out.Esc(request.Title)} | {f.FullPath}");
		return Task.CompletedTask;
	}
}

/// <summary>
/// The file picker, and the toolkit's save and folder dialogs (FileSaver.ChoosePath, FolderPicker.ChooseFolder), wait
/// for the `pickfile` command; a picked file carries its content type (no platform lookup).
/// </summary>
public sealed class HostFilePicker : IFilePicker
{
	TaskCompletionSource<string[]?>? pending;

	public bool IsOpen => pending != null;

	public async Task<FileResult?> PickAsync(PickOptions? options = null) =>
		(await Pick(options, false))?.FirstOrDefault();

	public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) => Pick(options, true);

	async Task<IEnumerable<FileResult>?> Pick(PickOptions? options, bool multiple) =>
		(await Ask(options?.PickerTitle + (multiple ? " (multiple)" : "")))?.Select(p => new FileResult(p, ContentType(p))).ToList() ?? (multiple ? [] : null);

	/// <summary>A file dialog (open, save or folder): prints "filepicker: TITLE" and waits for `pickfile`; null = cancelled.</summary>
	public async Task<string[]?> Ask(string title)
	{
		pending?.TrySetResult(null);
		var tcs = pending = new TaskCompletionSource<string[]?>();
		Out.Line($"filepicker: {Out.Esc(title)}");
		var paths = await tcs.Task;
		if (pending == tcs) pending = null;
		return paths;
	}

	/// <summary>Answers the open picker with paths, or cancels it with none.</summary>
	public bool Answer(string[] paths)
	{
		var tcs = pending;
		pending = null;
		return tcs?.TrySetResult(paths.Length == 0 ? null : paths.Select(Path.GetFullPath).ToArray()) == true;
	}

	static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
	{
		".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".bmp" => "image/bmp", ".gif" => "image/gif",
		".txt" or ".csv" => "text/plain", ".pdf" => "application/pdf", ".wav" => "audio/wav", ".mp3" => "audio/mpeg",
		_ => "application/octet-stream",
	};
}

/// <summary>A screenshot is a blank picture of the top window's size (nothing is drawn on screen here).</summary>
sealed class HostScreenshot(Platform platform) : IScreenshot
{
	public bool IsCaptureSupported => true;

	public Task<IScreenshotResult> CaptureAsync()
	{
		var size = platform.TopWindow is { } w ? platform.WindowSize(w) : new Size(1280, 800);
		return Task.FromResult<IScreenshotResult>(new Result((int)size.Width, (int)size.Height));
	}

	sealed class Result(int width, int height) : IScreenshotResult
	{
		public int Width => width;
		public int Height => height;

		public Task<Stream> OpenReadAsync(ScreenshotFormat format = ScreenshotFormat.Png, int quality = 100)
		{
			var stream = new MemoryStream();
			Encode(stream, format, quality);
			stream.Position = 0;
			return Task.FromResult<Stream>(stream);
		}

		public Task CopyToAsync(Stream destination, ScreenshotFormat format = ScreenshotFormat.Png, int quality = 100)
		{
			Encode(destination, format, quality);
			return Task.CompletedTask;
		}

		void Encode(Stream stream, ScreenshotFormat format, int quality)
		{
			using var bitmap = new SKBitmap(width, height);
			bitmap.Erase(SKColors.White);
			bitmap.Encode(stream, format == ScreenshotFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, quality);
		}
	}
}

sealed class HostClipboard : IClipboard
{
	/// <summary>
	/// Text lives only in this process, not on the system clipboard, so other programs neither see
	/// it nor change it.
	/// </summary>
	string? text;

	public bool HasText => !string.IsNullOrEmpty(text);
	public event EventHandler<EventArgs>? ClipboardContentChanged;

	public Task SetTextAsync(string? value)
	{
		text = value;
		Out.Line($"clipboard: {Out.Esc(value)}");
		ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
		return Task.CompletedTask;
	}

	public Task<string?> GetTextAsync() => Task.FromResult(text);
}
