/*
 * Opens the main window on a stored library and on an unreadable file, and checks what start-up
 * shows.
 */
using Avalonia.Headless.XUnit;

namespace DailyList.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void Start_ShowsListOneWithStoredTasks_AndAnUnreadableFileGoesToTheTitle()
    {
        var window = UI.Open(UI.Library(UI.Task("Water plants") + "," + UI.Task("Call mum")));
        Assert.Equal("Daily List", window.Title);
        // Title() is the shown list's title: list index 0 reads as List 1.
        Assert.Equal("List 1", window.Title());
        Assert.Equal(["Water plants", "Call mum"], window.Rows());

        var broken = UI.Open("{ not json");
        Assert.StartsWith("Daily List — Daily List could not read its local library.", broken.Title);
        Assert.Empty(broken.Rows());
    }
}
