// Host stand-in (the platform's part on Linux): no MAUI platform runs here, so this console program does what
// the Windows/Mac host does at start and no more: one UI thread with a dispatcher and timers, the Essentials
// implementations, the MauiApp, the Application and its windows with minimal handlers, alerts and navigation;
// then it reads typed commands on standard input so a person or a test drives the program as a user would.
//
// Start:   PELRIVAN_DATA=DIR dotnet run --project stubs/Host [-- the program's own command line]
// The command line is the program's own (App reads it with Environment.GetCommandLineArgs), so the host's
// settings are environment variables:
//   PELRIVAN_DATA     the data folder: FileSystem.AppDataDirectory, CacheDirectory (DIR/cache), the Preferences
//                     and SecureStorage files, and the user's local application data (XDG_DATA_HOME) that the
//                     program's own files go under; default: the user's local application data, as it is.
//   PELRIVAN_PACKAGE  the folder of the program's package files (FileSystem.OpenAppPackageFileAsync);
//                     default: Raw/ next to this program (where the build puts the program's Resources/Raw).
// The program's own settings point it at the stand-in services (stubs/CloudService): PELRIVAN_API_URL,
// PELRIVAN_AUTH_URL, PELRIVAN_UPDATE_URL, PELRIVAN_MEDIA_URL. One program runs per TMPDIR: the program's
// single-instance pipe lives there, and a second start hands its command line on to the first and ends.
// Commands (one a line; each ends with a line "ok" or "error: ..."; see Commands.cs):
//   show | click NAME | menu File/New Patient | type NAME TEXT | check NAME [on|off] | pick NAME ITEM|INDEX
//   key KEY|CHAR [ctrl shift alt cmd] | answer TEXT|yes|no|INDEX | pickfile [PATH[|PATH...]]
//   tap NAME [X Y] [right] [double] | drag NAME X1 Y1 X2 Y2 [right] | hover NAME X Y | outside (a tap outside the
//   popup) | draw NAME FILE.png [X Y] | window [N [W H [X Y]]] | close | wait MS
//   waitfor TEXT|"TEXT" MS | quit
// pickfile answers the open file, save (FileSaver) and folder (FolderPicker) dialogs; no path cancels.
// A NAME or TEXT with blanks is quoted: click "Sign in".
// Lines printed at any time: "alert: ...", "prompt: ...", "sheet: ...", "filepicker: ...", "launched: URI",
// "shared: ...", "clipboard: ...", "window: opened|closed ...", "unhandled: ...".

using Microsoft.Maui.Hosting;

namespace Host;

public static class Program
{
	public static int Main() => Run(CreateApp);

	// The program's own start.
	static MauiApp CreateApp() => PelriVan.MauiProgram.CreateMauiApp();

	/// <summary>Runs the host with the given app factory (public so a test or a sample can start another app).</summary>
	public static int Run(Func<MauiApp> createApp)
	{
		string data = Setting("PELRIVAN_DATA") ?? "";
		if (data != "")
		{
			data = Path.GetFullPath(data);
			Directory.CreateDirectory(data);
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
		}
		else
			data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PelriVan");
		string package = Path.GetFullPath(Setting("PELRIVAN_PACKAGE") ?? Path.Combine(AppContext.BaseDirectory, "Raw"));
		Out.Line($"host: data={data} package={package}");

		var loop = new UiLoop();
		var platform = new Platform(loop, createApp);
		Essentials.Register(platform, data, package);
		loop.Dispatch(platform.Start);
		var commands = new Commands(platform);
		var reader = new Thread(commands.ReadAll) { IsBackground = true, Name = "commands" };
		platform.Started += reader.Start;
		loop.Run();
		for (int i = 0; i < 200 && commands.Busy; i++) Thread.Sleep(10);
		return platform.ExitCode;
	}

	static string? Setting(string variable)
	{
		string? value = Environment.GetEnvironmentVariable(variable);
		return string.IsNullOrEmpty(value) ? null : value;
	}
}

/// <summary>Line output shared by the UI thread and the command reader.</summary>
public static class Out
{
	static readonly object gate = new();

	public static void Line(string text)
	{
		lock (gate) { Console.Out.WriteLine(text); Console.Out.Flush(); }
	}

	/// <summary>One-line form of a text: newlines as \n, quotes as \".</summary>
	public static string Esc(string? text) =>
		(text ?? "").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n").Replace("\"", "\\\"");
}
