/*
 * A dialog that edits one task's repeat interval in days. Save stores a positive whole number,
 * Remove clears the interval, and both call the change callback before closing. Cancel closes
 * without touching the task.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DailyList.Core;

namespace DailyList.Desktop;

public sealed partial class RecurrenceWindow : Window
{
    private readonly TaskItem _task;
    private readonly Action _changed;

    // Required because AXAML references this type through x:Class.
    public RecurrenceWindow() : this(new TaskItem(), () => { }) { }

    public RecurrenceWindow(TaskItem task, Action changed)
    {
        _task = task;
        _changed = changed;
        InitializeComponent();
        // A task with no interval shows an empty box.
        DaysInput.Text = task.RecurrenceDays?.ToString();
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // Empty text, "abc", "0" and "-2" are all rejected, and the window stays open so the user
        // can correct the value.
        if (!int.TryParse(DaysInput.Text, out var days) || days <= 0)
        {
            Status.Text = "Enter a positive number of days.";
            return;
        }
        _task.RecurrenceDays = days;
        // The callback runs before Close, so the caller can refresh its rows while the task
        // already holds the new value.
        _changed();
        Close();
    }

    private void Remove_Click(object? sender, RoutedEventArgs e)
    {
        _task.RecurrenceDays = null;
        _changed();
        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();
}
