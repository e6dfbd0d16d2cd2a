// Stand-in for the CommunityToolkit.Maui package (not served here): the popup view and the modal page that shows it.
using CommunityToolkit.Maui.Core;

[assembly: Microsoft.Maui.Controls.XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: Microsoft.Maui.Controls.XmlnsPrefix("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "toolkit")]

namespace CommunityToolkit.Maui.Views;

/// <summary>
/// A view shown over a page. ShowPopupAsync makes it the content of a <see cref="PopupPage"/> on the modal stack.
/// </summary>
public class Popup : ContentView
{
	public static readonly BindableProperty CanBeDismissedByTappingOutsideOfPopupProperty =
		BindableProperty.Create(nameof(CanBeDismissedByTappingOutsideOfPopup), typeof(bool), typeof(Popup), true);

	/// <summary>Whether a tap outside the popup closes it (as dismissed).</summary>
	public bool CanBeDismissedByTappingOutsideOfPopup
	{
		get => (bool)GetValue(CanBeDismissedByTappingOutsideOfPopupProperty);
		set => SetValue(CanBeDismissedByTappingOutsideOfPopupProperty, value);
	}

	/// <summary>Raised once the popup's page is on the modal stack.</summary>
	public event EventHandler? Opened;

	/// <summary>Raised once the popup's page has left the modal stack.</summary>
	public event EventHandler? Closed;

	/// <summary>
	/// Closes the popup: its page leaves the modal stack and the ShowPopupAsync that showed it completes.
	/// A popup that is not shown (or already closed) is left as it is.
	/// </summary>
	public Task CloseAsync(CancellationToken token = default) =>
		Parent is PopupPage page ? page.CloseAsync(false, token) : Task.CompletedTask;

	internal void RaiseOpened() => Opened?.Invoke(this, EventArgs.Empty);

	internal void RaiseClosed() => Closed?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// The modal page a popup is shown on. Its Content is the popup itself, so the popup's named elements are in its tree.
/// </summary>
public class PopupPage : ContentPage
{
	readonly INavigation navigation;
	readonly TaskCompletionSource<IPopupResult> result = new();
	bool closing;

	internal PopupPage(Popup popup, INavigation navigation)
	{
		this.navigation = navigation;
		Content = popup;
	}

	public Popup Popup => (Popup)Content;

	internal Task<IPopupResult> Result => result.Task;

	/// <summary>
	/// A tap outside the popup: closes it as dismissed when it allows that. Returns whether it was closed.
	/// </summary>
	public async Task<bool> TapOutsideAsync()
	{
		if (closing || !Popup.CanBeDismissedByTappingOutsideOfPopup) return false;
		await CloseAsync(true, CancellationToken.None);
		return true;
	}

	internal async Task CloseAsync(bool dismissed, CancellationToken token)
	{
		if (closing) return;
		token.ThrowIfCancellationRequested();
		var stack = navigation.ModalStack;
		if (stack.Count == 0 || !ReferenceEquals(stack[^1], this))
			throw new InvalidOperationException("Only the topmost popup can be closed.");
		closing = true;
		try
		{
			await navigation.PopModalAsync(false);
			Popup.RaiseClosed();
		}
		finally
		{
			result.TrySetResult(new PopupResult(dismissed));
		}
	}

	sealed record PopupResult(bool WasDismissedByTappingOutsideOfPopup) : IPopupResult;
}
