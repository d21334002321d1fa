/*
 * Sets up a headless Avalonia application for the window tests and gives them helpers that act as
 * a user. NewHome points HOME at a new temporary folder, optionally seeding library.json; Open
 * then shows a MainWindow that reads its data from there, and Stored reads the saved state back
 * from the same folder. Input helpers raise clicks, keys and mouse events through the headless
 * platform and then run the dispatcher's queued jobs, so checks made right after see the result.
 * Library and Task build the JSON text that NewHome writes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DailyList.Core;
using DailyList.Desktop;

[assembly: AvaloniaTestApplication(typeof(DailyList.Tests.TestApp))]
// The tests point HOME at folders of their own, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DailyList.Tests;

public static class TestApp
{
    /// <summary>
    /// Runs the program's own App on the headless platform, so windows lay out and take input
    /// without a screen.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

internal static class UI
{
    /// <summary>
    /// The C library's setenv; overwrite 1 replaces any value already set.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>Points HOME at a new folder, optionally with a library.json, and returns the program's data folder there.</summary>
    public static string NewHome(string? libraryJson = null)
    {
        var home = Directory.CreateTempSubdirectory("dailylist-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        setenv("HOME", home, 1); // the credential stand-in reads the native environment
        // Left unset so the data folder built below, under HOME/.local/share, is where the
        // program's files go.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        var data = Path.Combine(home, ".local", "share", "PriteVel", "DailyList", "Data");
        Directory.CreateDirectory(data);
        // Written before any window opens, so the window's start-up load reads it.
        if (libraryJson is not null) File.WriteAllText(Path.Combine(data, "library.json"), libraryJson);
        return data;
    }

    public static MainWindow Open(string? libraryJson = null) => Open(libraryJson, out _);

    public static MainWindow Open(string? libraryJson, out string data)
    {
        data = NewHome(libraryJson);
        var window = new MainWindow();
        window.Show();
        // Runs the jobs Show queued, so loading and first layout are done before the caller
        // checks.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Reads from disk, so checks see what was saved rather than the window's in-memory state.
    /// </summary>
    public static LocalLibraryState Stored(string data) => new LibraryStorage(data).LoadState();

    public static void Click(Control control)
    {
        // Raises the click event directly instead of pointer input; menu items and buttons have
        // different click events.
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Matches a control whose Content is the given string or whose Name equals it; First throws
    /// when none does.
    /// </summary>
    public static T Find<T>(this Window window, string text) where T : Control
        => window.GetLogicalDescendants().OfType<T>().First(control =>
            (control as ContentControl)?.Content as string == text || control.Name == text);

    public static void ClickButton(this Window window, string text) => Click(window.Find<Button>(text));

    /// <summary>
    /// Headers compare as written, access-key underscore included, as in "_Sync Now".
    /// </summary>
    public static void ClickMenu(this Window window, string header) => Click(window.GetLogicalDescendants().OfType<MenuItem>().First(item => item.Header as string == header));

    /// <summary>
    /// The shown list's title from the view model, such as List 1, not the window's Title property.
    /// </summary>
    public static string Title(this MainWindow window) => ((MainViewModel)window.DataContext!).ListTitle;

    public static Border[] RowBorders(this Window window)
    {
        // Pending layout runs first, so rows just added or removed are in the visual tree.
        Dispatcher.UIThread.RunJobs();
        // Each task row is the Border whose DataContext is its TaskRow.
        return window.GetVisualDescendants().OfType<Border>().Where(border => border.DataContext is TaskRow).ToArray();
    }

    public static string[] Rows(this Window window) => window.RowBorders().Select(border => ((TaskRow)border.DataContext!).Text).ToArray();

    /// <summary>
    /// Middle of the visual in window coordinates; Value assumes the visual is shown in this
    /// window.
    /// </summary>
    public static Point Center(this Window window, Visual visual)
        => visual.TranslatePoint(new Point(visual.Bounds.Width / 2, visual.Bounds.Height / 2), window)!.Value;

    public static void Type(this Window window, string text, bool enter = true)
    {
        // Text goes to the focused control; Enter follows unless enter is false.
        window.KeyTextInput(text);
        if (enter) window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
    }

    public static T Owned<T>(this Window window) where T : Window
    {
        Dispatcher.UIThread.RunJobs();
        // The most recently opened owned window of that type.
        return window.OwnedWindows.OfType<T>().Last();
    }

    /// <summary>Runs the dispatcher, timers included, until the condition holds or the time is up.</summary>
    public static bool Wait(Func<bool> condition, double seconds)
    {
        using var done = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // Every 20 ms at Background priority the condition is checked; once it holds, cancelling
        // the token ends MainLoop early.
        var check = new DispatcherTimer(TimeSpan.FromMilliseconds(20), DispatcherPriority.Background, (_, _) =>
        {
            if (condition()) done.Cancel();
        });
        check.Start();
        Dispatcher.UIThread.MainLoop(done.Token);
        check.Stop();
        // Checked once more, so false means time ran out without it holding.
        return condition();
    }

    public static void DoubleClick(this Window window, Visual visual)
    {
        var point = window.Center(visual);
        // A click elsewhere first, so that no earlier click (of another headless window) counts.
        window.MouseDown(new Point(2, window.Bounds.Height - 2), MouseButton.Left);
        window.MouseUp(new Point(2, window.Bounds.Height - 2), MouseButton.Left);
        // Two press-release pairs at one point make the double click.
        for (var i = 0; i < 2; i++)
        {
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Wraps comma-joined task JSON as list "0" of a stored state with no saved lists and nothing
    /// scheduled; doubled braces are literal braces.
    /// </summary>
    public static string Library(string tasks) => $"{{\"library\":{{\"lists\":{{\"0\":[{tasks}]}},\"savedLists\":{{}},\"scheduled\":[]}}}}";

    /// <summary>
    /// Text goes in unescaped, so it must need no JSON escaping; recurrenceDays is written only
    /// when days is given.
    /// </summary>
    public static string Task(string text, bool completed = false, int? days = null)
        => $"{{\"id\":\"{Guid.NewGuid()}\",\"text\":\"{text}\",\"completed\":{(completed ? "true" : "false")}{(days is null ? "" : $",\"recurrenceDays\":{days}")}}}";
}
