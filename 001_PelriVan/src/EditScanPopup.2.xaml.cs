using CommunityToolkit.Maui.Views;


namespace PelriVan;

using RenbeNex.Application.Contracts;

/// <summary>
/// Popup used for adding or editing a serial scanner.
/// </summary>
public partial class AddEditSerialScannerPopup : Popup
{
}
