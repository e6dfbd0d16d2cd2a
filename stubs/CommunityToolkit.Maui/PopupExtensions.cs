// Stand-in for the CommunityToolkit.Maui package (not served here): showing a popup and its result.
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;

namespace CommunityToolkit.Maui.Core
{
	/// <summary>How a shown popup ended.</summary>
	public interface IPopupResult
	{
		bool WasDismissedByTappingOutsideOfPopup { get; }
	}

	/// <summary>Options for showing a popup; the program passes none (null).</summary>
	public interface IPopupOptions
	{
	}
}

namespace CommunityToolkit.Maui.Extensions
{
	public static class PopupExtensions
	{
		/// <summary>
		/// Shows the popup over the page: pushes a <see cref="PopupPage"/> holding it on the page's modal stack,
		/// raises Opened, and completes when the popup is closed or dismissed.
		/// </summary>
		public static async Task<IPopupResult> ShowPopupAsync(this Page page, Popup popup, IPopupOptions? options = null, CancellationToken token = default)
		{
			var popupPage = new PopupPage(popup, page.Navigation);
			await page.Navigation.PushModalAsync(popupPage, false);
			popup.RaiseOpened();
			return await popupPage.Result.WaitAsync(token);
		}
	}
}
