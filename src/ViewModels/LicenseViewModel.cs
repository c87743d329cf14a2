/*
 * Drives the license activation screen. It fetches a challenge string from the shared license
 * service, lets the user copy it, and runs activation for the typed code asynchronously. Status
 * moves from Idle to Activating and then to Success or Failed. On success the Activated event is
 * raised so the host can move on; on failure a new challenge is fetched.
 */
using System;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;


using OfflineAnalyzer.App.Services;

namespace OfflineAnalyzer.App.ViewModels;

public partial class LicenseViewModel : ObservableObject
{
    public event EventHandler? Activated;

    [ObservableProperty] private string _challenge = "";
    /// <summary>
    /// NotifyPropertyChangedFor refreshes CanActivate as the user types, but Status changes do not,
    /// which is why OnStateChanged raises it by hand.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanActivate))] private string _authCode = "";
    [ObservableProperty] private GateStatus _status = GateStatus.Idle;
    [ObservableProperty] private string? _message;

    public enum GateStatus { Idle, Activating, Success, Failed }

    /// <summary>
    /// A whitespace-only code counts as empty, matching the Trim in ActivateAsync.
    /// </summary>
    public bool CanActivate => !string.IsNullOrWhiteSpace(AuthCode) && Status != GateStatus.Activating;

    public bool CanCopy => !string.IsNullOrEmpty(Challenge);

    /// <summary>
    /// Fetching the challenge in the constructor means it is already filled in when the view first
    /// binds.
    /// </summary>
    public LicenseViewModel() => RefreshChallenge();

    [RelayCommand]
    private void RefreshChallenge()
    {
        Challenge = LicenseService.Shared.Challenge();
        Status = GateStatus.Idle;
        Message = null;
    }

    [RelayCommand]
    private void CopyChallenge()
    {
        if (!string.IsNullOrEmpty(Challenge))
        {
            try { System.Windows.Clipboard.SetText(Challenge); } catch { /* clipboard busy — benign */ }
        }
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // A null code is treated as empty, so a blank or whitespace-only entry returns without
        // touching Status.
        var code = (AuthCode ?? string.Empty).Trim();
        if (code.Length == 0)
        {
            return;
        }
        Status = GateStatus.Activating;
        Message = null;
        OnStateChanged(); // disables the activate button while the worker runs
        if (await LicenseService.Shared.ActivateAsync(code))
        {
            Status = GateStatus.Success;
            Message = "Activated successfully — opening…";
            OnStateChanged();
            // Raised only after Status and Message are set, so handlers see the Success state.
            Activated?.Invoke(this, EventArgs.Empty);
            return;
        }
        Status = GateStatus.Failed;
        Message = "Activation failed. Check the code and try again.";
        // After a failed attempt the displayed challenge is replaced, not reused.
        Challenge = LicenseService.Shared.Challenge();
        OnStateChanged();
    }

    /// <summary>
    /// CanActivate and CanCopy are computed from Status, AuthCode and Challenge, so bindings are
    /// only refreshed when these notifications are raised.
    /// </summary>
    private void OnStateChanged()
    {
        OnPropertyChanged(nameof(CanActivate));
        OnPropertyChanged(nameof(CanCopy));
        ActivateCommand.NotifyCanExecuteChanged();
    }
}
