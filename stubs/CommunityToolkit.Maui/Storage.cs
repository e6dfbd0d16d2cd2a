// Stand-in for the CommunityToolkit.Maui package (not served here): file saver and folder picker.
// There is no system dialog here: the host sets the hooks that answer in its place.
using CommunityToolkit.Maui.Core.Primitives;

namespace CommunityToolkit.Maui.Core.Primitives
{
	/// <summary>A picked folder.</summary>
	public sealed record Folder(string Path, string Name);
}

namespace CommunityToolkit.Maui.Storage
{
	/// <summary>The outcome of a save: the written file, or why nothing was written.</summary>
	public sealed record FileSaverResult(string? FilePath, Exception? Exception)
	{
		public bool IsSuccessful => Exception is null;
	}

	/// <summary>The outcome of a folder pick.</summary>
	public sealed record FolderPickerResult(Folder? Folder, Exception? Exception)
	{
		public bool IsSuccessful => Exception is null;
	}

	/// <summary>Asks where to save a stream and writes it there.</summary>
	public sealed class FileSaver
	{
		/// <summary>
		/// The save dialog: gets the suggested path (the file name, inside the initial folder when one is given)
		/// and returns the chosen full path, or null when cancelled. Unset, every save is cancelled.
		/// </summary>
		public static Func<string, Task<string?>>? ChoosePath { get; set; }

		public static FileSaver Default { get; } = new();

		public Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default) =>
			SaveAsync("", fileName, stream, cancellationToken);

		public async Task<FileSaverResult> SaveAsync(string initialPath, string fileName, Stream stream, CancellationToken cancellationToken = default)
		{
			try
			{
				string? path = ChoosePath == null ? null : await ChoosePath(Path.Combine(initialPath ?? "", fileName));
				if (string.IsNullOrEmpty(path)) throw new OperationCanceledException("Saving was cancelled.");
				await using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
					await stream.CopyToAsync(file, cancellationToken);
				return new FileSaverResult(path, null);
			}
			catch (Exception e)
			{
				return new FileSaverResult(null, e);
			}
		}
	}

	/// <summary>Asks for a folder.</summary>
	public sealed class FolderPicker
	{
		/// <summary>
		/// The folder dialog: gets the initial folder (or null) and returns the chosen folder, or null when
		/// cancelled. Unset, every pick is cancelled.
		/// </summary>
		public static Func<string?, Task<string?>>? ChooseFolder { get; set; }

		public static FolderPicker Default { get; } = new();

		public Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default) => PickAsync(null, cancellationToken);

		public static async Task<FolderPickerResult> PickAsync(string? initialPath, CancellationToken cancellationToken)
		{
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				string? path = ChooseFolder == null ? null : await ChooseFolder(initialPath);
				if (string.IsNullOrEmpty(path)) throw new OperationCanceledException("Picking a folder was cancelled.");
				if (!Directory.Exists(path)) throw new DirectoryNotFoundException(path);
				string full = Path.GetFullPath(path);
				return new FolderPickerResult(new Folder(full, Path.GetFileName(Path.TrimEndingDirectorySeparator(full))), null);
			}
			catch (Exception e)
			{
				return new FolderPickerResult(null, e);
			}
		}
	}
}
