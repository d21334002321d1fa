/*
 * Holds the bindable state for the desktop task list and the row objects shown in it. Each TaskRow
 * wraps one TaskItem together with the shared AppearancePreferences, and builds its label and
 * brushes fresh on every read instead of storing them. Because those values are computed, they
 * raise no change notices by themselves. After a task or the appearance changes, Refresh must be
 * called so bindings read them again. Dragging state is the one row value that notifies on its
 * own, through Opacity.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using DailyList.Core;

namespace DailyList.Desktop;

/// <summary>
/// Bindable state for the desktop task list: the list title, the input text,
/// the celebration flag, the theme brushes and the observable task rows.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private string _listTitle = "List 1";
    private string _inputText = string.Empty;
    private bool _celebrationVisible;
    private IBrush _appTextColor = Brushes.Black;
    private IBrush _inputBackground = Brushes.White;

    public ObservableCollection<TaskRow> Tasks { get; } = new();

    public string ListTitle
    {
        get => _listTitle;
        set => SetField(ref _listTitle, value);
    }

    public string InputText
    {
        get => _inputText;
        set => SetField(ref _inputText, value);
    }

    public bool CelebrationVisible
    {
        get => _celebrationVisible;
        set => SetField(ref _celebrationVisible, value);
    }

    public IBrush AppTextColor
    {
        get => _appTextColor;
        set => SetField(ref _appTextColor, value);
    }

    public IBrush InputBackground
    {
        get => _inputBackground;
        set => SetField(ref _inputBackground, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter notifies under its own
    /// name without passing a string.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equals compares values, so setting a property to what it already holds raises no
        // PropertyChanged event.
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>One row of the task list: task text, "(n days)" label, row colour,
/// greyed-out while this row is being dragged.</summary>
public sealed class TaskRow : INotifyPropertyChanged
{
    private readonly AppearancePreferences _appearance;
    private bool _isDragging;

    public TaskRow(TaskItem task, AppearancePreferences appearance)
    {
        Task = task;
        _appearance = appearance;
    }

    public TaskItem Task { get; }

    public string Text => Task.Text;

    /// <summary>
    /// RecurrenceDays 1 gives "(1 day)" and 3 gives "(3 days)"; null, 0 or a negative value gives
    /// an empty label.
    /// </summary>
    public string RecurrenceLabel =>
        Task.RecurrenceDays is { } days && days > 0 ? $"({days} {(days == 1 ? "day" : "days")})" : string.Empty;

    /// <summary>
    /// Each read builds a new brush from the colour string stored under "completedTask" or "task",
    /// so the row follows the task's current Completed state.
    /// </summary>
    public IBrush RowColor => new SolidColorBrush(Color.Parse(
        Appearance.Get(_appearance, Task.Completed ? "completedTask" : "task")));
    public IBrush TaskTextColor => new SolidColorBrush(Color.Parse(Appearance.Get(_appearance, "taskText")));
    public IBrush SecondaryTextColor => new SolidColorBrush(Color.Parse(Appearance.Get(_appearance, "secondaryText")));

    public double Opacity => _isDragging ? 0.55 : 1.0;

    public bool IsDragging
    {
        get => _isDragging;
        set
        {
            if (_isDragging == value) return;
            _isDragging = value;
            // Only Opacity is announced, because the view binds to Opacity and not to IsDragging
            // itself.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Opacity)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Call this after changing the task's Completed or RecurrenceDays, or the appearance colours.
    /// Text is not re-announced here.
    /// </summary>
    public void Refresh()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowColor)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RecurrenceLabel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TaskTextColor)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SecondaryTextColor)));
    }
}
