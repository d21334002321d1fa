/*
 * Drives the main window and its dialogs as a user would, through the headless platform: typing,
 * clicks, double and right clicks, drag and drop, menu items and key shortcuts. Each test opens a
 * MainWindow on its own HOME through UI.Open, optionally with a stored library, acts on it, and
 * checks both the rows on screen and, through UI.Stored, what was written to disk. The
 * completion-prompt test waits on real timers through UI.Wait, and the drag test swaps in its own
 * drag source through the Avalonia locator.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.Raw;
using Avalonia.Media;
using Avalonia.Threading;
using DailyList.Core;
using DailyList.Desktop;

namespace DailyList.Tests;

public class WindowTests
{
    /// <summary>
    /// The cast throws if the row's background is not a solid colour brush.
    /// </summary>
    private static Color Background(Border row) => ((ISolidColorBrush)row.Background!).Color;

    [AvaloniaFact]
    public void AddTasks_EnterAddButtonBlankJsonArrayAndMalformedJson()
    {
        var window = UI.Open(null, out var data);
        // Enter adds the typed task; Eggs is added by the Add button instead, and spaces alone add
        // nothing.
        window.Type("Milk");
        window.Type("Eggs", enter: false);
        window.ClickButton("Add");
        window.Type("   ");
        Assert.Equal(["Milk", "Eggs"], window.Rows());
        // A JSON array adds one task per element: nested arrays flatten, 1.50 and true keep their
        // written text, and an object can set completed.
        window.Type("[\"a\", [1.50, true], {\"text\": \"b\", \"completed\": true}]");
        // Malformed JSON is added as one task holding the typed text.
        window.Type("[\"broken\"");
        Assert.Equal(["Milk", "Eggs", "a", "1.50", "true", "b", "[\"broken\""], window.Rows());
        var stored = UI.Stored(data).Library.GetOrCreateList(0);
        Assert.Equal(window.Rows(), stored.Select(task => task.Text));
        // Only b, from the object with completed true, is stored as completed.
        Assert.Equal([false, false, false, false, false, true, false], stored.Select(task => task.Completed));
    }

    [AvaloniaFact]
    public void DoubleClick_TogglesCompletedWithTheThemeColourAndSaves()
    {
        var window = UI.Open(UI.Library(UI.Task("a") + "," + UI.Task("b")), out var data);
        // Double-clicking the first row completes it, recolours it and saves; a second double
        // click undoes all three.
        window.DoubleClick(window.RowBorders()[0]);
        Assert.Equal(Color.Parse("#95D4AC"), Background(window.RowBorders()[0]));
        Assert.True(UI.Stored(data).Library.GetOrCreateList(0)[0].Completed);
        window.DoubleClick(window.RowBorders()[0]);
        Assert.Equal(Color.Parse("#F2F8FB"), Background(window.RowBorders()[0]));
        Assert.False(UI.Stored(data).Library.GetOrCreateList(0)[0].Completed);
    }

    private static MainWindow CompleteSingleTask(out string data)
    {
        var window = UI.Open(UI.Library(UI.Task("last")), out data);
        window.DoubleClick(window.RowBorders()[0]);
        // Completing the only task shows the celebration.
        Assert.True(((MainViewModel)window.DataContext!).CelebrationVisible);
        return window;
    }

    [AvaloniaFact]
    public void Completion_PromptAfterThreeSecondsDeletesOrKeeps_AndAnEditCancelsIt()
    {
        var window = CompleteSingleTask(out var data);
        // The prompt opens by itself after a delay; up to five seconds are allowed.
        Assert.True(UI.Wait(() => window.OwnedWindows.OfType<CompletionPromptWindow>().Any(), 5));
        // Delete List clears the list on screen and on disk.
        window.Owned<CompletionPromptWindow>().ClickButton("Delete List");
        Assert.Empty(window.Rows());
        Assert.Empty(UI.Stored(data).Library.GetOrCreateList(0));

        window = CompleteSingleTask(out data);
        Assert.True(UI.Wait(() => window.OwnedWindows.OfType<CompletionPromptWindow>().Any(), 5));
        // Keep List leaves the completed task in place.
        window.Owned<CompletionPromptWindow>().ClickButton("Keep List");
        Assert.Equal(["last"], window.Rows());

        window = CompleteSingleTask(out _);
        // Adding a task after the celebration stops the prompt: none appears within 3.5 seconds.
        window.Type("one more");
        Assert.False(UI.Wait(() => window.OwnedWindows.OfType<CompletionPromptWindow>().Any(), 3.5));
    }

    /// <summary>Drops over the target point through the headless window's drag-and-drop input.</summary>
    private sealed class DropOnto(Window window, Point target) : IPlatformDragSource
    {
        public Task<DragDropEffects> DoDragDrop(PointerEventArgs triggerEvent, IDataObject data, DragDropEffects allowedEffects)
        {
            // Replays the drag entering, passing over the target twice and dropping there, running
            // queued jobs after each step so each handler finishes before the next event.
            foreach (var type in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.DragOver, RawDragEventType.Drop })
            {
                window.DragDrop(target, type, data, allowedEffects, RawInputModifiers.LeftMouseButton);
                Dispatcher.UIThread.RunJobs();
            }
            // Reports a move to the code that started the drag.
            return Task.FromResult(DragDropEffects.Move);
        }
    }

    [AvaloniaFact]
    public void Drag_ATaskOntoAnotherRowReordersAndSaves()
    {
        var window = UI.Open(UI.Library(UI.Task("a") + "," + UI.Task("b") + "," + UI.Task("c")), out var data);
        var rows = window.RowBorders();
        // The window's drag uses this source, which drops onto the middle of row c.
        AvaloniaLocator.CurrentMutable.Bind<IPlatformDragSource>().ToConstant(new DropOnto(window, window.Center(rows[2])));
        var start = window.Center(rows[0]);
        window.MouseDown(start, MouseButton.Left);
        // Moving with the left button held starts the drag from row a.
        window.MouseMove(start + new Point(0, 10), RawInputModifiers.LeftMouseButton);
        window.MouseUp(start + new Point(0, 10), MouseButton.Left);
        // a lands where c was, so it ends last.
        Assert.Equal(["b", "c", "a"], window.Rows());
        Assert.Equal(["b", "c", "a"], UI.Stored(data).Library.GetOrCreateList(0).Select(task => task.Text));
    }

    [AvaloniaFact]
    public void Navigate_ArrowsMenuAndAltKeysShowEachListWithDueOccurrences()
    {
        // Due a minute ago, so the occurrence is released by the time list 2 is shown.
        var due = LibraryOperations.EncodeSwiftDate(DateTimeOffset.Now.AddMinutes(-1));
        var window = UI.Open($"{{\"library\":{{\"lists\":{{\"0\":[{UI.Task("first")}],\"-1\":[{UI.Task("minus")}]}},\"savedLists\":{{}},"
            + $"\"scheduled\":[{{\"listIndex\":1,\"text\":\"again\",\"recurrenceDays\":2,\"dueDate\":{due}}}]}}}}", out var data);
        window.ClickButton("→");
        // Titles follow the index: 1 shows as List 2 and 0 as List 1, but negative indices keep
        // their number, so -1 is List -1 and there is no List 0.
        Assert.Equal(("List 2", "again"), (window.Title(), string.Join(",", window.Rows())));
        window.KeyPress(Key.Left, RawInputModifiers.Alt, PhysicalKey.ArrowLeft, null);
        Assert.Equal(("List 1", "first"), (window.Title(), string.Join(",", window.Rows())));
        window.ClickMenu("_Previous List (Alt+Left)");
        Assert.Equal(("List -1", "minus"), (window.Title(), string.Join(",", window.Rows())));
        window.ClickButton("←");
        Assert.Equal("List -2", window.Title());
        // From -2, Alt+Right and Next List step to -1 and then 0, which shows as List 1.
        window.KeyPress(Key.Right, RawInputModifiers.Alt, PhysicalKey.ArrowRight, null);
        window.ClickMenu("_Next List (Alt+Right)");
        Assert.Equal("List 1", window.Title());
        var stored = UI.Stored(data).Library;
        // The released occurrence left Scheduled and is stored in list index 1 with its
        // recurrence, not completed.
        Assert.Empty(stored.Scheduled);
        var again = Assert.Single(stored.GetOrCreateList(1));
        Assert.Equal((2, false), (again.RecurrenceDays, again.Completed));
    }

    [AvaloniaFact]
    public void CleanCompleted_RemovesCompletedAndSchedulesARecurringOne()
    {
        var window = UI.Open(UI.Library(UI.Task("done", completed: true, days: 2) + "," + UI.Task("open")), out var data);
        // Completed tasks are removed; the recurring one is scheduled for its own list at local
        // midnight two days on.
        window.ClickButton("Clean Completed");
        Assert.Equal(["open"], window.Rows());
        var scheduled = Assert.Single(UI.Stored(data).Library.Scheduled);
        Assert.Equal(("done", 0, 2), (scheduled.Text, scheduled.ListIndex, scheduled.RecurrenceDays));
        Assert.Equal(new DateTimeOffset(DateTime.Today.AddDays(2)), LibraryOperations.DecodeSwiftDate(scheduled.DueDate));
    }

    [AvaloniaFact]
    public void DeleteList_NeedsASecondClick_AndAnEditDisarmsIt()
    {
        var window = UI.Open(UI.Library(UI.Task("a")), out var data);
        var status = window.Find<TextBlock>("ActionStatus");
        // The first click only arms the delete and asks for confirmation.
        window.ClickButton("Delete List");
        Assert.Equal("Click Delete List again to confirm.", status.Text);
        // An edit disarms it and clears the message, so the next click arms again instead of
        // deleting.
        window.Type("b");
        Assert.Equal("", status.Text);
        window.ClickButton("Delete List");
        Assert.Equal(["a", "b"], window.Rows());
        // A second click in a row deletes the list and saves.
        window.ClickButton("Delete List");
        Assert.Empty(window.Rows());
        Assert.Empty(UI.Stored(data).Library.GetOrCreateList(0));
    }

    [AvaloniaFact]
    public void Recurrence_RightClickSetsRefusesBadInputAndRemoves()
    {
        var window = UI.Open(UI.Library(UI.Task("water")), out var data);
        RecurrenceWindow Open()
        {
            // A right click on the row opens the recurrence dialog.
            window.MouseDown(window.Center(window.RowBorders()[0]), MouseButton.Right);
            window.MouseUp(window.Center(window.RowBorders()[0]), MouseButton.Right);
            return window.Owned<RecurrenceWindow>();
        }
        var dialog = Open();
        var days = dialog.Find<TextBox>("DaysInput");
        // Letters, zero and empty input are refused with the same message, and nothing is saved.
        foreach (var input in new[] { "abc", "0", "" })
        {
            // Clearing and focusing first makes the typed text the box's whole content.
            days.Clear();
            days.Focus();
            dialog.KeyTextInput(input);
            dialog.ClickButton("Save recurrence");
            Assert.Equal("Enter a positive number of days.", dialog.Find<TextBlock>("Status").Text);
            Assert.Null(UI.Stored(data).Library.GetOrCreateList(0)[0].RecurrenceDays);
        }
        days.Clear();
        days.Focus();
        dialog.KeyTextInput("3");
        dialog.ClickButton("Save recurrence");
        // 3 shows as (3 days) on the row and is saved.
        Assert.Equal("(3 days)", ((TaskRow)window.RowBorders()[0].DataContext!).RecurrenceLabel);
        Assert.Equal(3, UI.Stored(data).Library.GetOrCreateList(0)[0].RecurrenceDays);
        // A dialog from a second right click removes the recurrence.
        Open().ClickButton("Remove recurrence");
        Assert.Null(UI.Stored(data).Library.GetOrCreateList(0)[0].RecurrenceDays);
    }

    [AvaloniaFact]
    public void SettingsAppearance_PresetCustomColourRefusedColourAndReset()
    {
        var window = UI.Open(null, out var data);
        window.ClickButton("Settings");
        var settings = window.Owned<SettingsWindow>();
        var themes = settings.Find<ComboBox>("ThemePicker");
        // Choosing a preset recolours the window at once.
        themes.SelectedItem = "Forest";
        Assert.Equal(Color.Parse("#F5F9F4"), ((ISolidColorBrush)window.Background!).Color);
        settings.Find<ComboBox>("ColorRolePicker").SelectedItem = "background";
        var hex = settings.Find<TextBox>("HexColorInput");
        // Lower-case hex is accepted and applied as #12345A.
        hex.Text = "#12345a";
        settings.ClickButton("Apply color");
        Assert.Equal(Color.Parse("#12345A"), ((ISolidColorBrush)window.Background!).Color);
        // Editing a colour switches the preset to Custom.
        Assert.Equal("Custom", themes.SelectedItem);
        // Stored custom colours include text too, not only the background just edited.
        Assert.Equal("#243C30", UI.Stored(data).Appearance.CustomColors["text"]);
        // Five hex digits are refused.
        hex.Text = "12345";
        settings.ClickButton("Apply color");
        Assert.Equal("Enter a six-digit hex color such as #24728D.", settings.Find<TextBlock>("AppearanceStatus").Text);
        settings.ClickButton("Reset to Ocean");
        // Reset returns to Ocean with a white background and drops every custom colour.
        Assert.Equal(Colors.White, ((ISolidColorBrush)window.Background!).Color);
        Assert.Equal(("Ocean", 0), (UI.Stored(data).Appearance.Preset, UI.Stored(data).Appearance.CustomColors.Count));
    }

    [AvaloniaFact]
    public void SettingsSavedLists_SaveRefuseUpdateAppendAndDelete()
    {
        var window = UI.Open(UI.Library(UI.Task("a") + "," + UI.Task("b")), out var data);
        window.ClickButton("Settings");
        var settings = window.Owned<SettingsWindow>();
        var name = settings.Find<TextBox>("SavedListName");
        var picker = settings.Find<ListBox>("SavedListPicker");
        var status = settings.Find<TextBlock>("SavedListStatus");
        // Append without a selection and Save with a blank name are both refused.
        settings.ClickButton("Append Selected");
        Assert.Equal("Select a saved list first.", status.Text);
        settings.ClickButton("Save Current List");
        Assert.StartsWith("Saved-list name cannot be blank.", status.Text);
        name.Text = "Week";
        settings.ClickButton("Save Current List");
        Assert.Equal(["Week"], picker.ItemsSource!.Cast<string>());
        // Saving again under Week is refused in favour of Update.
        settings.ClickButton("Save Current List");
        Assert.Equal("A saved list already has that name. Use Update A Saved List to replace it.", status.Text);
        window.Type("c");
        // Update replaces Week with the current list, which now includes c.
        settings.ClickButton("Update A Saved List");
        Assert.Equal(["a", "b", "c"], UI.Stored(data).Library.SavedLists["Week"].Select(task => task.Text));
        picker.SelectedItem = "Week";
        // Appending copies Week onto the shown list with new ids, so all six stored ids differ.
        settings.ClickButton("Append Selected");
        Assert.Equal(["a", "b", "c", "a", "b", "c"], window.Rows());
        var list = UI.Stored(data).Library.GetOrCreateList(0);
        Assert.Equal(6, list.Select(task => task.Id).Distinct().Count());
        // Delete Selected removes Week from the picker and from disk.
        settings.ClickButton("Delete Selected");
        Assert.Empty(picker.ItemsSource!.Cast<string>());
        Assert.Empty(UI.Stored(data).Library.SavedLists);
    }

    [AvaloniaFact]
    public void SettingsAccount_InputChecksThatNeedNoServer()
    {
        var window = UI.Open();
        // With no session, Sync Now opens Settings.
        window.ClickMenu("_Sync Now");
        var settings = window.Owned<SettingsWindow>();
        var status = settings.Find<TextBlock>("AccountStatus");
        settings.ClickButton("Resend Verification");
        Assert.Equal("Enter your email address.", status.Text);
        // Cleared so the next check proves Reset Password sets the message itself.
        status.Text = "";
        settings.ClickButton("Reset Password");
        Assert.Equal("Enter your email address.", status.Text);
        settings.Find<TextBox>("EmailInput").Text = "me@example.com";
        // Sign In with only an email is refused, and Create Account likewise.
        settings.ClickButton("Sign In");
        Assert.Equal("Enter both your email and password to sign in.", status.Text);
        settings.ClickButton("Create Account");
        Assert.Equal("Enter both your email and password.", status.Text);
        // Sync is refused until signed in.
        settings.ClickButton("Sync Now");
        Assert.Equal("Sign in first to enable synchronization.", settings.Find<TextBlock>("SyncStatus").Text);
    }

    [AvaloniaFact]
    public void HelpOpensTheHelpWindow_AndExitCloses()
    {
        var window = UI.Open();
        window.ClickMenu("_Daily List Help");
        Assert.Equal("Daily List Help", window.Owned<HelpWindow>().Title);
        var closed = false;
        window.Closed += (_, _) => closed = true;
        // Exit closes the main window, raising Closed.
        window.ClickMenu("E_xit");
        Assert.True(closed);
    }
}
