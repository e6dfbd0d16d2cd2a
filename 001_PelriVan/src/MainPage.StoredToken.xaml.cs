using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace PelriVan;

public partial class MainPage : ContentPage, INotifyPropertyChanged
{
    /// <summary>
    /// Restores a session from the stored token by refreshing it and then applying user details,
    /// where each step must succeed. Success completes the gate as SignedIn, and cancellation
    /// returns without touching the gate.
    /// </summary>
    private async Task CheckStoredTokenAsync(CancellationToken ct)
    {
        var vm = (MainPageViewModel)BindingContext;

        try
        {
            bool result = await Auth0Session.RefreshAsync(ct);
            if (result)
            {
                result = await LoginFlow.ApplyUserDetailsAsync();
            }

            if (result)
            {
                _gateTcs?.TrySetResult(GateResult.SignedIn);
                return;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Global.ErrorLog($"{nameof(MainPage)}-{nameof(CheckStoredTokenAsync)} - {ex}", true);
        }

        // A failure or a logged exception shows the gate with the view model's error, unless the
        // gate task has already been completed.
        if (_gateTcs != null && !_gateTcs.Task.IsCompleted)
        {
            SetGate(visible: true, checking: false, "", vm.GateError);
        }
    }

    /// <summary>
    /// These are the values the gate task can complete with.
    /// </summary>
    private enum GateResult
    {
        SignedIn,
        Screening,
        Exit
    }
}
