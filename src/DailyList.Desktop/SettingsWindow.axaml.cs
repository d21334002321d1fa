/*
 * Settings window code-behind that edits a shared LocalLibraryState in place and hands it to the
 * persist callback after each change it makes. Account buttons call AccountClient and keep the
 * returned session in WindowsCredentialStore. Sign-in binds the local state to that account and
 * resets the sync bookkeeping; sign-out deletes the credentials and turns sync off. Appearance
 * handlers switch presets or set per-role custom hex colors, and the saved-list handlers create,
 * update, append or delete named lists against the list at the index passed in. Status text blocks
 * report results, including caught network and validation errors.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DailyList.Core;

namespace DailyList.Desktop;

public sealed partial class SettingsWindow : Window
{
    private readonly LocalLibraryState _state;
    private readonly int _currentListIndex;
    private readonly System.Action<LocalLibraryState> _persist;
    private readonly AccountClient _accountClient = new();
    private readonly WindowsCredentialStore _credentials = new();

    /// <summary>
    /// Uses an empty state, list index 0 and a persist callback that does nothing, so changes made
    /// through this constructor stay in memory only.
    /// </summary>
    public SettingsWindow() : this(new LocalLibraryState(), 0, static _ => { })
    {
    }

    /// <summary>
    /// The state is held by reference, so the caller sees every mutation the handlers make. The
    /// pickers are filled after InitializeComponent because the named controls only exist once it
    /// has run.
    /// </summary>
    public SettingsWindow(LocalLibraryState state, int currentListIndex, System.Action<LocalLibraryState> persist)
    {
        _state = state;
        _currentListIndex = currentListIndex;
        _persist = persist;
        InitializeComponent();

        ThemePicker.ItemsSource = Appearance.PresetNames.Concat(["Custom"]).ToArray();
        ThemePicker.SelectedItem = _state.Appearance.Preset;
        ColorRolePicker.ItemsSource = Appearance.RoleNames;
        ColorRolePicker.SelectedItem = "background";
        RefreshSavedLists();
    }

    /// <summary>
    /// As an async void handler, it catches only the exception types in the filter below, and any
    /// other exception escapes the handler.
    /// </summary>
    private async void SignIn_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EmailInput.Text) || string.IsNullOrWhiteSpace(PasswordInput.Text))
        {
            AccountStatus.Text = "Enter both your email and password to sign in.";
            return;
        }

        AccountStatus.Text = "Signing in…";
        try
        {
            var session = await _accountClient.SignInAsync(EmailInput.Text, PasswordInput.Text, _state.DeviceId);
            // An existing, non-empty AccountId that differs from the new session's ID, compared
            // case-insensitively, aborts before the credentials are saved. An empty AccountId
            // accepts any account.
            if (!string.IsNullOrWhiteSpace(_state.Sync.AccountId) &&
                !string.Equals(_state.Sync.AccountId, session.AccountId, System.StringComparison.OrdinalIgnoreCase))
            {
                AccountStatus.Text = "This local library is linked to another account. Account switching is blocked to protect your lists.";
                return;
            }

            // Credentials are stored first. Revision 0 and the cleared baseline and pending upload
            // then make the next sync start from nothing, and a single persist saves all of it.
            _credentials.Save(session);
            _state.Sync.AccountId = session.AccountId;
            _state.Sync.Enabled = true;
            _state.Sync.Revision = 0;
            _state.Sync.Baseline = null;
            _state.Sync.PendingUpload = null;
            _persist(_state);
            // The password box is cleared only on success; on failure the typed password stays.
            PasswordInput.Text = string.Empty;
            AccountStatus.Text = $"Signed in to account {session.AccountId}.";
            SyncStatus.Text = "Signed in. Initial document synchronization is being implemented safely before it is enabled.";
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException or System.Net.Http.HttpRequestException or System.Threading.Tasks.TaskCanceledException or System.Text.Json.JsonException)
        {
            // A timeout gets a fixed message; every other caught exception shows its own Message.
            AccountStatus.Text = ex is System.Threading.Tasks.TaskCanceledException ? "Sign-in timed out. Check your connection and try again." : ex.Message;
        }
    }

    private void ThemePicker_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // "Custom" is not among the preset names, so selecting it returns here and keeps the
        // custom colors. Only a real preset replaces them, clearing all custom colors.
        if (ThemePicker.SelectedItem is not string preset || !Appearance.PresetNames.Contains(preset)) return;
        _state.Appearance.Preset = preset;
        _state.Appearance.CustomColors.Clear();
        _persist(_state);
    }

    private void ResetAppearance_Click(object? sender, RoutedEventArgs e)
    {
        // The state is reset before the picker is moved to "Ocean", and persist runs last.
        Appearance.ResetToOcean(_state.Appearance);
        ThemePicker.SelectedItem = "Ocean";
        _persist(_state);
    }

    private void ColorRolePicker_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ColorRolePicker.SelectedItem is not string role) return;
        // Loads the stored value for the chosen role so it can be edited and applied again.
        HexColorInput.Text = Appearance.Get(_state.Appearance, role);
    }

    private void ApplyColor_Click(object? sender, RoutedEventArgs e)
    {
        // Requires "#" plus exactly six hex digits. For example, "#24728d" passes and is stored as
        // "#24728D", while "#FFF" or "24728D" fail.
        if (ColorRolePicker.SelectedItem is not string role ||
            HexColorInput.Text is not { } hex ||
            !Regex.IsMatch(hex, "^#[0-9a-fA-F]{6}$"))
        {
            AppearanceStatus.Text = "Enter a six-digit hex color such as #24728D.";
            return;
        }

        Appearance.SetCustomColor(_state.Appearance, role, hex.ToUpperInvariant());
        // The theme picker's selection handler ignores "Custom", so this only updates the display
        // and leaves the color just set in place.
        ThemePicker.SelectedItem = "Custom";
        AppearanceStatus.Text = $"Custom {role} color saved locally.";
        _persist(_state);
    }

    private async void CreateAccount_Click(object? sender, RoutedEventArgs e)
    {
        if (!HasEmailAndPassword()) return;
        // The success text does not say whether an account was actually created, only that the
        // request completed.
        await RunPublicAccountRequest(() => _accountClient.CreateAccountAsync(EmailInput.Text!, PasswordInput.Text!),
            "If eligible, a verification email has been sent.");
    }

    private async void ResendVerification_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EmailInput.Text)) { AccountStatus.Text = "Enter your email address."; return; }
        await RunPublicAccountRequest(() => _accountClient.ResendVerificationAsync(EmailInput.Text!),
            "If eligible, a verification email has been sent.");
    }

    private async void ResetPassword_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EmailInput.Text)) { AccountStatus.Text = "Enter your email address."; return; }
        await RunPublicAccountRequest(() => _accountClient.RequestPasswordResetAsync(EmailInput.Text!),
            "If eligible, password-reset instructions have been emailed.");
    }

    private async void SignOut_Click(object? sender, RoutedEventArgs e)
    {
        // The session is read before the try. With no stored session, the online call is skipped
        // but local sign-out still proceeds.
        var session = _credentials.Read();
        try
        {
            // If SignOutAsync throws a caught exception, the later steps are skipped, so the
            // credentials and sync flags stay as they were. Sync.AccountId is never cleared here,
            // so a later sign-in must match it.
            if (session is not null) await _accountClient.SignOutAsync(session);
            _credentials.Delete();
            _state.Sync.Enabled = false;
            _state.Sync.PendingUpload = null;
            _persist(_state);
            AccountStatus.Text = "Signed out. Local lists remain on this computer.";
            SyncStatus.Text = "Synchronization is disabled.";
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.Net.Http.HttpRequestException or System.Threading.Tasks.TaskCanceledException)
        {
            AccountStatus.Text = "Could not sign out online. Your local lists were not changed.";
        }
    }

    private bool HasEmailAndPassword()
    {
        if (!string.IsNullOrWhiteSpace(EmailInput.Text) && !string.IsNullOrWhiteSpace(PasswordInput.Text)) return true;
        AccountStatus.Text = "Enter both your email and password.";
        return false;
    }

    /// <summary>
    /// Shows a progress message, awaits the request, then shows either the success text or the
    /// error. JsonException is not in this filter, unlike sign-in.
    /// </summary>
    private async Task RunPublicAccountRequest(System.Func<Task> request, string success)
    {
        AccountStatus.Text = "Contacting account service…";
        try
        {
            await request();
            AccountStatus.Text = success;
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException or System.Net.Http.HttpRequestException or System.Threading.Tasks.TaskCanceledException)
        {
            AccountStatus.Text = ex is System.Threading.Tasks.TaskCanceledException ? "Request timed out. Try again later." : ex.Message;
        }
    }

    private async void SyncNow_Click(object? sender, RoutedEventArgs e)
    {
        // Only a stored session is checked here; Sync.Enabled is not.
        var session = _credentials.Read();
        if (session is null)
        {
            SyncStatus.Text = "Sign in first to enable synchronization.";
            return;
        }

        SyncStatus.Text = "Syncing…";
        try
        {
            // The sync service receives the persist callback so it can save state during the sync,
            // not only once it ends. It calls it off the UI thread, so it is run on the UI thread.
            var result = await new LibrarySyncService().SyncAsync(_state, session, state => Avalonia.Threading.Dispatcher.UIThread.Invoke(() => _persist(state)));
            SyncStatus.Text = result.Message;
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.Net.Http.HttpRequestException or System.Threading.Tasks.TaskCanceledException or System.IO.IOException or System.Text.Json.JsonException)
        {
            // A timeout gets a fixed message, and the other caught exceptions show their own
            // Message.
            SyncStatus.Text = ex is System.Threading.Tasks.TaskCanceledException ? "Sync timed out. Your local changes remain safely queued." : ex.Message;
        }
    }

    private void SaveCurrent_Click(object? sender, RoutedEventArgs e) => SaveCurrent(replace: false);

    private void UpdateSaved_Click(object? sender, RoutedEventArgs e) => SaveCurrent(replace: true);

    private void SaveCurrent(bool replace)
    {
        try
        {
            // A null name becomes an empty string, and GetOrCreateList supplies the current list
            // even if it does not exist yet. If SaveList throws, persist and the picker refresh
            // are skipped.
            LibraryOperations.SaveList(_state.Library, SavedListName.Text ?? string.Empty, _state.Library.GetOrCreateList(_currentListIndex), replace);
            _persist(_state);
            SavedListStatus.Text = replace ? "Saved list updated." : "Saved list created.";
            RefreshSavedLists();
        }
        catch (System.ArgumentException ex) { SavedListStatus.Text = ex.Message; }
        catch (System.InvalidOperationException ex) { SavedListStatus.Text = ex.Message; }
    }

    private void AppendSaved_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedSavedName() is not { } name) { SavedListStatus.Text = "Select a saved list first."; return; }
        // The picker is not refreshed because appending leaves the set of saved names unchanged.
        LibraryOperations.AppendSavedList(_state.Library, name, _currentListIndex);
        _persist(_state);
        SavedListStatus.Text = "Saved list appended with new task identities.";
    }

    private void DeleteSaved_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedSavedName() is not { } name) { SavedListStatus.Text = "Select a saved list first."; return; }
        // Removing a name that is absent returns false without error, and the state is still
        // persisted.
        _state.Library.SavedLists.Remove(name);
        _persist(_state);
        SavedListStatus.Text = "Saved list deleted.";
        RefreshSavedLists();
    }

    private string? SelectedSavedName() => SavedListPicker.SelectedItem as string;

    /// <summary>
    /// Names are sorted with the default string ordering and copied into a new array on each
    /// refresh.
    /// </summary>
    private void RefreshSavedLists() => SavedListPicker.ItemsSource = _state.Library.SavedLists.Keys.OrderBy(name => name).ToArray();
}
