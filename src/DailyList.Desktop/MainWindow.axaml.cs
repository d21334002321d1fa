/*
 * Runs the main window, which shows one numbered list of the task library at a time as rows in the
 * view model and writes every edit back to local storage. After each edit the code marks a change,
 * then calls Persist, which copies the row order into the stored list, queues an upload and saves.
 * A five-second timer starts a background sync, which is skipped while a sync or drag is in
 * progress or the settings window is open. A change counter and a copied snapshot make sure the
 * delayed "list complete" prompt can only delete a list that has not changed since all of its
 * tasks were completed.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using DailyList.Core;

namespace DailyList.Desktop;

public sealed partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly LibraryStorage _storage = new();
    /// <summary>
    /// Normally `_library` is the same object as `_state.Library`. After a failed load, `_state`
    /// keeps its default while `_library` is a separate new document, and PersistState links them
    /// again on the next save.
    /// </summary>
    private LocalLibraryState _state = new();
    private LibraryDocument _library = new();
    /// <summary>
    /// Navigation has no lower or upper limit, so the index can be negative; LoadCurrentList titles
    /// index 0 as "List 1" but index -2 as "List -2".
    /// </summary>
    private int _currentListIndex;
    /// <summary>
    /// Increased by every MarkChanged call; the completion timer compares it with
    /// `_completionGeneration` to see whether anything changed during the celebration.
    /// </summary>
    private int _libraryGeneration;
    private bool _deleteListArmed;
    private int _completionListIndex;
    private int _completionGeneration;
    private List<TaskItem>? _completionSnapshot;
    /// <summary>
    /// Id of the row being dragged, compared case-insensitively; the drag handlers find the row by
    /// this id because its index changes as the rows are reordered.
    /// </summary>
    private string? _draggedTaskId;
    private readonly WindowsCredentialStore _credentials = new();
    private readonly LibrarySyncService _syncService = new();
    private bool _syncing;
    /// <summary>
    /// Blocks sync during a drag, because a finished sync calls LoadCurrentList, which replaces
    /// every row while drag handlers still work on them.
    /// </summary>
    private bool _dragInProgress;
    private bool _settingsOpen;
    /// <summary>
    /// Set on a left press and cleared on release or capture loss; a drag starts only if the
    /// pointer then moves far enough while this is still set.
    /// </summary>
    private TaskRow? _pendingDragRow;
    private Avalonia.Point _dragStartPoint;
    private int _dragOriginalIndex;
    private bool _dropCompleted;

    public MainWindow()
    {
        InitializeComponent();
        // Tunnel routing runs this handler before the focused child's handlers, so Alt+Left/Right
        // navigate even while the text box has focus.
        AddHandler(KeyDownEvent, Window_KeyDown, RoutingStrategies.Tunnel);
        Opened += (_, _) => Dispatcher.UIThread.Post(() => TaskInput.Focus(), DispatcherPriority.Input);
        try
        {
            // Only an InvalidOperationException from loading is caught: the window opens with an
            // empty library and the error in its title, and any other exception propagates.
            _state = _storage.LoadState();
            _library = _state.Library;
        }
        catch (InvalidOperationException error)
        {
            _library = new LibraryDocument();
            Title = $"Daily List — {error.Message}";
        }
        // Created after loading and before ApplyAppearance, which writes colours into it; due
        // recurring occurrences are released before the first list is shown so they appear
        // immediately.
        _viewModel = new MainViewModel();
        DataContext = _viewModel;
        ApplyAppearance();
        ReleaseDueOccurrences();
        LoadCurrentList();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // The timer lives for the whole window; on each tick SynchronizeAsync decides for itself
        // whether to do anything.
        timer.Tick += async (_, _) => await SynchronizeAsync(false);
        timer.Start();
    }

    private void Add_Click(object sender, RoutedEventArgs e) => AddTasks();
    private void TaskInput_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        AddTasks();
        e.Handled = true;
    }
    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Alt)) return;
        if (e.Key == Key.Left)
        {
            Navigate(-1);
            e.Handled = true;
        }
        if (e.Key == Key.Right)
        {
            Navigate(1);
            e.Handled = true;
        }
    }
    private void PreviousList_Click(object sender, RoutedEventArgs e) => Navigate(-1);
    private void NextList_Click(object sender, RoutedEventArgs e) => Navigate(1);
    /// <summary>
    /// While the settings window is open, background ticks skip syncing, but a manual sync still
    /// runs; the window changes state through SaveStateFromSettings.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var settings = new SettingsWindow(_state, _currentListIndex, SaveStateFromSettings);
        _settingsOpen = true;
        settings.Closed += (_, _) => _settingsOpen = false;
        settings.Show(this);
    }
    private async void SyncNow_Click(object sender, RoutedEventArgs e) => await SynchronizeAsync(true);

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void Help_Click(object sender, RoutedEventArgs e) => new HelpWindow().Show(this);
    /// <summary>
    /// Replaces the state as a whole, queues it for upload, saves it, and then rebuilds the colours
    /// and rows from the new state.
    /// </summary>
    private void SaveStateFromSettings(LocalLibraryState state)
    {
        _state = state;
        _library = state.Library;
        LibrarySyncService.PreparePendingUpload(state);
        _storage.SaveState(state);
        ApplyAppearance();
        LoadCurrentList();
    }
    private void CleanCompleted_Click(object sender, RoutedEventArgs e)
    {
        // LoadCurrentList must run before Persist: Persist overwrites the stored list with the
        // rows, so saving the old rows first would bring back the cleaned tasks.
        LibraryOperations.CleanCompleted(_library, _currentListIndex, DateTimeOffset.Now);
        MarkChanged();
        LoadCurrentList();
        Persist();
    }
    private void DeleteList_Click(object sender, RoutedEventArgs e)
    {
        // Deleting takes two clicks; any MarkChanged in between, including navigation or an edit,
        // disarms it again.
        if (!_deleteListArmed)
        {
            _deleteListArmed = true;
            ActionStatus.Text = "Click Delete List again to confirm.";
            return;
        }
        LibraryOperations.DeleteList(_library, _currentListIndex, DateTimeOffset.Now);
        _deleteListArmed = false;
        ActionStatus.Text = string.Empty;
        MarkChanged();
        LoadCurrentList();
        Persist();
    }
    private void Recurrence_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Control { Tag: TaskRow row }) return;
        new RecurrenceWindow(row.Task, () => { row.Refresh(); MarkChanged(); Persist(); }).Show(this);
    }
    private void TaskRow_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: TaskRow row }) return;
        var properties = e.GetCurrentPoint(sender as Avalonia.Visual).Properties;
        // A right click opens the recurrence editor as a dialog and stops a drag from starting; a
        // left press only records the row and the start point.
        if (properties.IsRightButtonPressed)
        {
            e.Handled = true;
            new RecurrenceWindow(row.Task, () => { row.Refresh(); MarkChanged(); Persist(); }).ShowDialog(this);
            return;
        }
        if (!properties.IsLeftButtonPressed) return;
        _pendingDragRow = row;
        _dragStartPoint = e.GetPosition(this);
    }
    private async void TaskRow_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pendingDragRow is null || !e.GetCurrentPoint(sender as Avalonia.Visual).Properties.IsLeftButtonPressed) return;
        var current = e.GetPosition(this);
        // A drag starts only once the pointer moves at least 4 pixels on one axis: a move of (3,
        // 3) is ignored, a move of (5, 0) starts it.
        if (Math.Abs(current.X - _dragStartPoint.X) < 4 && Math.Abs(current.Y - _dragStartPoint.Y) < 4) return;
        var row = _pendingDragRow;
        // Cleared before the await so later move events during the drag cannot start a second
        // drag.
        _pendingDragRow = null;
        await BeginDragAsync(row, e);
    }
    /// <summary>
    /// Rows are reordered live by TaskRow_DragOver while DoDragDrop is awaited; if the drag ends
    /// with no effect and no drop was handled, the row goes back to where it started.
    /// </summary>
    private async Task BeginDragAsync(TaskRow row, PointerEventArgs e)
    {
        _draggedTaskId = row.Task.Id;
        _dragOriginalIndex = _viewModel.Tasks.IndexOf(row);
        _dropCompleted = false;
        _dragInProgress = true;
        row.IsDragging = true;
        DragGhostText.Text = row.Text;
        DragGhostRecurrence.Text = row.RecurrenceLabel;
        DragGhost.Background = row.RowColor;
        DragGhost.IsVisible = true;
        UpdateDragGhost(e.GetPosition(this));
        var data = new DataObject();
        data.Set(DataFormats.Text, row.Task.Id);
        try
        {
            var result = await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
            if (result == DragDropEffects.None && !_dropCompleted) RestoreOriginalDragPosition();
        }
        finally
        {
            row.IsDragging = false;
            _draggedTaskId = null;
            _dragInProgress = false;
            DragGhost.IsVisible = false;
        }
    }
    private void TaskRow_PointerReleased(object? sender, PointerReleasedEventArgs e) => _pendingDragRow = null;
    private void TaskRow_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) => _pendingDragRow = null;

    private void TaskRow_DragOver(object? sender, DragEventArgs e)
    {
        if (sender is not Control { DataContext: TaskRow target }
            || string.IsNullOrWhiteSpace(_draggedTaskId)
            || !e.Data.Contains(DataFormats.Text))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }
        // Moves the dragged row to the hovered row's position right away, so the list reorders as
        // the pointer passes; nothing is saved until TaskRow_Drop runs.
        var draggedIndex = _viewModel.Tasks.ToList().FindIndex(row => string.Equals(row.Task.Id, _draggedTaskId, StringComparison.OrdinalIgnoreCase));
        UpdateDragGhost(e.GetPosition(this));
        var targetIndex = _viewModel.Tasks.IndexOf(target);
        if (draggedIndex >= 0 && targetIndex >= 0 && draggedIndex != targetIndex)
            _viewModel.Tasks.Move(draggedIndex, targetIndex);
        e.DragEffects = DragDropEffects.Move;
    }

    private void TaskRow_Drop(object? sender, DragEventArgs e)
    {
        if (sender is not Control { DataContext: TaskRow target } || string.IsNullOrWhiteSpace(_draggedTaskId)) return;
        var draggedIndex = _viewModel.Tasks.ToList().FindIndex(row => string.Equals(row.Task.Id, _draggedTaskId, StringComparison.OrdinalIgnoreCase));
        var targetIndex = _viewModel.Tasks.IndexOf(target);
        if (draggedIndex < 0 || targetIndex < 0) return;
        if (draggedIndex != targetIndex) _viewModel.Tasks.Move(draggedIndex, targetIndex);
        // Tells BeginDragAsync not to undo the order even if the drag result reports no effect.
        _dropCompleted = true;
        MarkChanged();
        Persist();
    }

    private void RestoreOriginalDragPosition()
    {
        if (string.IsNullOrWhiteSpace(_draggedTaskId)) return;
        var currentIndex = _viewModel.Tasks.ToList().FindIndex(row => string.Equals(row.Task.Id, _draggedTaskId, StringComparison.OrdinalIgnoreCase));
        if (currentIndex >= 0 && currentIndex != _dragOriginalIndex) _viewModel.Tasks.Move(currentIndex, _dragOriginalIndex);
    }
    /// <summary>
    /// Places the ghost 36 px left of and 24 px above the pointer, at least 8 px from the edges: a
    /// pointer at (20, 100) puts it at (8, 76).
    /// </summary>
    private void UpdateDragGhost(Avalonia.Point pointer)
    {
        Canvas.SetLeft(DragGhost, Math.Max(8, pointer.X - 36));
        Canvas.SetTop(DragGhost, Math.Max(8, pointer.Y - 24));
    }
    private void TaskRow_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Control { DataContext: TaskRow row }) return;
        // The row wraps the library's own task object, so this changes the stored task before
        // Persist runs.
        row.Task.Completed = !row.Task.Completed;
        row.Refresh();
        MarkChanged();
        Persist();
        CheckForCompletion();
    }
    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        Move(sender, -1);
    }
    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        Move(sender, 1);
    }
    private void Move(object? sender, int offset)
    {
        if (sender is not Control { Tag: TaskRow row }) return;
        var source = _viewModel.Tasks.IndexOf(row);
        var target = source + offset;
        // Edge rows can't move past the ends: Move Up on index 0 targets -1 and returns without a
        // change.
        if (target < 0 || target >= _viewModel.Tasks.Count) return;
        _viewModel.Tasks.Move(source, target);
        MarkChanged();
        Persist();
    }
    private void AddTasks()
    {
        var tasks = DailyList.Core.TaskInput.Parse(_viewModel.InputText);
        // If no tasks are parsed, the input text is kept and nothing is saved.
        if (tasks.Count == 0) return;
        foreach (var task in tasks) _viewModel.Tasks.Add(new TaskRow(task, _state.Appearance));
        _viewModel.InputText = string.Empty;
        MarkChanged();
        Persist();
    }
    private void Navigate(int offset)
    {
        _currentListIndex += offset;
        // Counts as a change so that a pending completion prompt is cancelled when the user leaves
        // the list.
        MarkChanged();
        ReleaseDueOccurrences();
        LoadCurrentList();
    }
    private void LoadCurrentList()
    {
        _viewModel.Tasks.Clear();
        foreach (var task in _library.GetOrCreateList(_currentListIndex))
            _viewModel.Tasks.Add(new TaskRow(task, _state.Appearance));
        _viewModel.ListTitle = _currentListIndex >= 0 ? $"List {_currentListIndex + 1}" : $"List {_currentListIndex}";
    }
    /// <summary>
    /// The rows are the source of truth for the current list: the stored list is cleared and
    /// refilled in row order.
    /// </summary>
    private void Persist()
    {
        var list = _library.GetOrCreateList(_currentListIndex);
        list.Clear();
        list.AddRange(_viewModel.Tasks.Select(row => row.Task));
        PersistState();
    }
    private void PersistState()
    {
        // Links the library to the state again before saving, which matters after a failed initial
        // load.
        _state.Library = _library;
        LibrarySyncService.PreparePendingUpload(_state);
        _storage.SaveState(_state);
    }
    private void ApplyAppearance()
    {
        var appearance = _state.Appearance;
        Background = Brush(Appearance.Get(appearance, "background"));
        _viewModel.AppTextColor = Brush(Appearance.Get(appearance, "text"));
        _viewModel.InputBackground = Brush(Appearance.Get(appearance, "input"));
    }
    private static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));
    private async Task SynchronizeAsync(bool manual)
    {
        // A manual sync ignores only the settings guard; it still yields to a sync already running
        // or an active drag.
        if (_syncing || _dragInProgress || (_settingsOpen && !manual)) return;
        var session = _credentials.Read();
        if (session is null || !_state.Sync.Enabled)
        {
            // Without a stored session, or with sync turned off, a manual request opens settings
            // instead.
            if (manual) Settings_Click(this, new RoutedEventArgs());
            return;
        }
        _syncing = true;
        if (manual) ActionStatus.Text = "Syncing…";
        try
        {
            // ConfigureAwait(true) returns to the UI thread, where LoadCurrentList and the status
            // text must run.
            var result = await _syncService.SyncAsync(_state, session, SaveStateFromSync).ConfigureAwait(true);
            LoadCurrentList();
            if (manual) ActionStatus.Text = result.Message;
        }
        catch (Exception error) when (error is InvalidOperationException or HttpRequestException or TaskCanceledException or IOException or System.Text.Json.JsonException)
        {
            // Only the listed exception types are handled; a timeout gets its own message because
            // the pending upload is still stored locally.
            if (manual) ActionStatus.Text = error is TaskCanceledException ? "Sync timed out; changes remain queued." : error.Message;
        }
        finally
        {
            _syncing = false;
        }
    }
    /// <summary>
    /// Used as a callback by the sync service; it neither queues an upload nor reapplies colours,
    /// and the rows are reloaded after SyncAsync returns.
    /// </summary>
    private void SaveStateFromSync(LocalLibraryState state)
    {
        _state = state;
        _library = state.Library;
        _storage.SaveState(state);
    }
    private void ReleaseDueOccurrences()
    {
        // Saves only when at least one occurrence was released.
        if (LibraryOperations.ReleaseDueOccurrences(_library, DateTimeOffset.Now) > 0) PersistState();
    }
    private void MarkChanged()
    {
        _libraryGeneration++;
        _deleteListArmed = false;
        ActionStatus.Text = string.Empty;
        _viewModel.CelebrationVisible = false;
    }
    /// <summary>
    /// Runs only when the list has tasks and all of them are completed. The snapshot copies each
    /// field into new TaskItem objects, because keeping the row objects would let later edits
    /// change the snapshot too.
    /// </summary>
    private void CheckForCompletion()
    {
        if (_viewModel.Tasks.Count == 0 || _viewModel.Tasks.Any(row => !row.Task.Completed)) return;
        _completionListIndex = _currentListIndex;
        _completionGeneration = _libraryGeneration;
        _completionSnapshot = _viewModel.Tasks.Select(row => new TaskItem
        {
            Id = row.Task.Id,
            Text = row.Task.Text,
            Completed = row.Task.Completed,
            RecurrenceDays = row.Task.RecurrenceDays,
        }).ToList();
        _viewModel.CelebrationVisible = true;
        Fireworks.Start();
        // A new one-shot timer each time; it stops itself on its first tick.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _viewModel.CelebrationVisible = false;
            // Sync replaces the library without calling MarkChanged, so the snapshot check catches
            // remote changes that the generation check misses.
            if (_currentListIndex != _completionListIndex || _libraryGeneration != _completionGeneration || !SnapshotMatches()) return;
            new CompletionPromptWindow(DeleteCompletedList, () => { }).Show(this);
        };
        timer.Start();
    }
    private bool SnapshotMatches()
    {
        if (_completionSnapshot is null) return false;
        var currentTasks = _library.GetOrCreateList(_completionListIndex);
        // Counts are compared first, so Zip, which stops at the shorter list, still covers every
        // task.
        return currentTasks.Count == _completionSnapshot.Count
            && currentTasks.Zip(_completionSnapshot).All(pair =>
                string.Equals(pair.First.Id, pair.Second.Id, StringComparison.OrdinalIgnoreCase) &&
                pair.First.Text == pair.Second.Text &&
                pair.First.Completed == pair.Second.Completed &&
                pair.First.RecurrenceDays == pair.Second.RecurrenceDays);
    }
    private void DeleteCompletedList()
    {
        // Checked again when the user confirms, since the prompt is not modal and the list may
        // have changed while it was open.
        if (_currentListIndex != _completionListIndex || !SnapshotMatches()) return;
        LibraryOperations.DeleteList(_library, _completionListIndex, DateTimeOffset.Now);
        MarkChanged();
        LoadCurrentList();
        Persist();
    }
}
