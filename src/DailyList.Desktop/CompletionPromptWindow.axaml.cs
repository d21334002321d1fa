/*
 * A small dialog that runs one of two caller-supplied callbacks, delete or keep, and then closes
 * itself.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace DailyList.Desktop;

public sealed partial class CompletionPromptWindow : Window
{
    private readonly Action _delete;
    private readonly Action _keep;

    /// <summary>
    /// The parameterless constructor passes no-op callbacks, so either button only closes the
    /// window.
    /// </summary>
    public CompletionPromptWindow()
        : this(() => { }, () => { })
    {
    }

    public CompletionPromptWindow(Action delete, Action keep)
    {
        _delete = delete;
        _keep = keep;
        InitializeComponent();
    }

    /// <summary>
    /// The callback runs before Close, so it fires while the window is still open.
    /// </summary>
    private void Delete_Click(object? sender, RoutedEventArgs e)
    {
        _delete();
        Close();
    }

    private void Keep_Click(object? sender, RoutedEventArgs e)
    {
        _keep();
        Close();
    }
}
