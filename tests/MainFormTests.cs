/*
 * Tests drive the real MainForm through its internal controls and run real robocopy processes.
 * Each test points XDG_CONFIG_HOME at its own temporary folder, so settings.json is private to it.
 * Helpers write settings, create source folders containing first.txt, and pump messages in WaitFor
 * until timers and process events have run. Dispose removes the temporary folder and any extra
 * language pack the test wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace FolderMirror.Tests;

public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// Written into the program's real Languages folder, so it is deleted after every test;
    /// deleting a missing file does not throw.
    /// </summary>
    private static readonly string SecondPack = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", "XX.lng");
    /// <summary>
    /// GetTempPath ends with a separator, so plain concatenation gives a new folder inside it.
    /// </summary>
    private readonly string temp = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;

    // ApplicationData follows XDG_CONFIG_HOME under Mono, so each test has settings of its own.
    public MainFormTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", temp);

    public void Dispose()
    {
        File.Delete(SecondPack);
        Directory.Delete(temp, true);
    }

    /// <summary>
    /// Writes raw JSON where MainForm reads its settings: the config folder, then
    /// FolderMirror/settings.json.
    /// </summary>
    private void Save(string json) => File.WriteAllText(Directory.CreateDirectory(temp + "/FolderMirror").FullName + "/settings.json", json);

    private AppSettings Saved() => JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(temp + "/FolderMirror/settings.json"))!;

    /// <summary>
    /// The first.txt file holds the folder's name, so its arrival in a destination proves a copy
    /// happened.
    /// </summary>
    private string Folder(string name)
    {
        File.WriteAllText(Directory.CreateDirectory(temp + "/" + name).FullName + "/first.txt", name);
        return temp + "/" + name;
    }

    private static void Fill(MirrorRowState row, string source, string destination)
    {
        row.SourceTextBox.Text = source;
        row.DestinationTextBox.Text = destination;
    }

    private static MainForm ShowForm()
    {
        var form = new MainForm();
        form.Show();
        return form;
    }

    /// <summary>
    /// Pumps messages every 50 ms for up to 10 s, so timers, Exited events and invoked actions run,
    /// then returns the condition's last value.
    /// </summary>
    private static bool WaitFor(Func<bool> condition)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!condition() && stopwatch.Elapsed.TotalSeconds < 10)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }

        return condition();
    }

    private static void ChooseSecondPack(MainForm form)
    {
        File.WriteAllLines(SecondPack, new[] { "LanguageCode=XX", "Start=Xstart", "SupportTitle=Xsupport" });
        // The protected OnDropDown raises DropDown, which reloads the packs, as opening the list
        // would.
        typeof(ComboBox).GetMethod("OnDropDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form.languageBox, new object[] { EventArgs.Empty });
        // Index 1 expects the new pack to be listed second.
        form.languageBox.SelectedIndex = 1;
    }

    [Fact]
    public void Start_ShowsSavedRowsAndOptionsMirrorsAtLaunch_AndASecondLaunchRestoresTheWindow()
    {
        // Saved options turn on start with Windows and auto-start, with one pair whose source
        // holds first.txt.
        Save($$"""{"StartWithWindows":true,"AutoStartMirroring":true,"Mirrors":[{"Source":"{{Folder("from")}}","Destination":"{{temp}}/to"}]}""");
        // Holds the row count, the start with Windows checkbox, and whether the window showed
        // again with the file copied.
        var seen = (0, false, false);
        var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
        timer.Tick += (_, _) =>
        {
            // Runs in the program's own message loop, once: Mono misbehaves after a second loop.
            timer.Dispose();
            var form = Application.OpenForms.OfType<MainForm>().Single();
            form.Hide();
            // A second launch while the form is hidden must show the same form again, not start a
            // second one.
            typeof(MainForm).Assembly.EntryPoint!.Invoke(null, null);
            seen = (form.rows.Count, form.startWithWindowsBox.Checked, WaitFor(() => form.Visible && File.Exists(temp + "/to/first.txt")));
            form.Close();
        };

        typeof(MainForm).Assembly.EntryPoint!.Invoke(null, null);

        // Two rows: the saved pair plus the empty row added after it.
        Assert.Equal((2, true, true), seen);
    }

    [Fact]
    public void Rows_KeepOneEmptyLastRowAndDropEmptiedOnes()
    {
        using var form = ShowForm();
        // Traced: text in row 0 appends row 1; filling row 1 appends row 2; emptying row 1 removes
        // it; emptying primary row 0 keeps it, leaving two rows.
        form.rows[0].SourceTextBox.Text = "/a";
        Fill(form.rows[1], "/b", "/c");
        Fill(form.rows[1], "", "");
        form.rows[0].SourceTextBox.Text = "";

        Assert.Equal(2, form.rows.Count);
    }

    [Fact]
    public void Settings_AreSavedOnCloseAndLoadedAndUnreadableOnesGiveDefaults()
    {
        // Broken JSON must give defaults: one empty row.
        Save("{ not json");
        var form = ShowForm();
        Assert.Single(form.rows);
        Fill(form.rows[0], "/a", "/b");
        var created = form.rows[0].CreatedUtc;
        // Closing saves the pair and its CreatedUtc, which the next form must load unchanged.
        form.Close();

        using var again = ShowForm();
        Assert.Equal(("/b", created), (again.rows[0].DestinationTextBox.Text, again.rows[0].CreatedUtc));
    }

    [Fact]
    public void Language_PackAddedLaterCanBeChosenAndIsSaved()
    {
        using var form = ShowForm();
        ChooseSecondPack(form);

        // The pack defines Start but no Support key, so only the start button changes text.
        Assert.Equal(("Xstart", "Support", "XX"), (form.startButton.Text, form.supportButton.Text, Saved().LanguageCode));
    }

    [Fact]
    public void Localization_SkipsDuplicateCodesUnescapesAndKeepsBadFormats()
    {
        // The codes xx and XX differ only in case, and a single pack must remain. Bad references a
        // format argument that is not passed.
        File.WriteAllLines(temp + "/a.lng", new[] { "LanguageCode=xx", "Tab=a\\tb", "Bad={1}" });
        File.WriteAllText(temp + "/b.lng", "LanguageCode=XX");
        var localization = new FolderMirrorLocalization(temp);
        localization.Reload();

        // Expected: the XX pack kept, \t turned into a tab, and an unusable format string returned
        // unchanged instead of throwing.
        Assert.Equal(("XX", "a\tb", "{1}"), (localization.Languages.Single().Code, localization.Get("Tab"), localization.Get("Bad", 0)));
    }

    [Fact]
    public void Mirror_RunsOneRobocopyPerRowRestartsEditedRowsShowsErrorsAndStops()
    {
        var form = ShowForm();
        Fill(form.rows[0], Folder("from1"), temp + "/to1");
        Fill(form.rows[1], Folder("from2"), temp + "/to2");
        // The third row's source does not exist, so it must be in Error right after starting, with
        // no process.
        Fill(form.rows[2], temp + "/missing", temp + "/to4");
        form.startButton.PerformClick();
        Assert.Equal(MirrorRowStatus.Error, form.rows[2].Status);
        Assert.True(WaitFor(() => form.rows[1].StatusLabel.Text == "Mirror 2 active"));

        File.WriteAllText(temp + "/from1/later.txt", "");
        // Changing the destination while mirroring restarts row 1 after its 1.5 s delay and copies
        // into to3.
        form.rows[1].DestinationTextBox.Text = temp + "/to3";
        Assert.True(WaitFor(() => File.Exists(temp + "/to1/later.txt") && File.Exists(temp + "/to3/first.txt")));
        var processes = form.rows.Take(2).Select(x => x.RunningProcess!.Id).ToList();
        // Deleting a watched source ends that robocopy, which the row must show as an Error with
        // the exit code.
        Directory.Delete(temp + "/from1", true);
        Assert.True(WaitFor(() => form.rows[0].StatusLabel.Text == "Error: robocopy ended with exit code 16"));

        // The second click stops mirroring, so every remaining robocopy process must be killed.
        form.startButton.PerformClick();
        Assert.True(WaitFor(() => !Process.GetProcesses().Any(x => processes.Contains(x.Id))));
        form.Close();
    }

    [Fact]
    public void Cloud_OffersExistingFoldersAndAPickSetsTheDestinationBase()
    {
        // Mono reads the profile folder once per process.
        var dropbox = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/Dropbox";
        var madeDropbox = !Directory.Exists(dropbox);
        Directory.CreateDirectory(dropbox);
        // The OneDrive entry is read from this environment variable, so pointing it at the
        // temporary folder makes that entry exist.
        Environment.SetEnvironmentVariable("OneDrive", temp);
        using var form = ShowForm();
        var row = form.rows[0];
        row.CloudButton.PerformClick();
        if (madeDropbox)
            Directory.Delete(dropbox);

        Assert.Equal(new[] { "OneDrive: " + temp, "Dropbox: " + dropbox }, form.cloudMenu.Items.Cast<ToolStripItem>().Select(x => x.Text).Take(2));
        // Picking the first entry makes the temporary folder the destination base.
        form.cloudMenu.Items[0].PerformClick();
        row.SourceTextBox.Text = "/data/music";
        Assert.Equal(temp + "/music", row.DestinationTextBox.Text);
        // Typing a destination drops the base, so the next source edit must leave /own alone.
        Fill(row, "/data/films", "/own");
        row.SourceTextBox.Text = "/data/books";
        Assert.Equal("/own", row.DestinationTextBox.Text);
    }

    [Fact]
    public void StartWithWindows_WritesAndRemovesTheRunValue()
    {
        using var form = ShowForm();
        object? RunValue() => Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", "FolderMirror", null);

        // Checking writes the quoted executable path to the current user's Run key and saves the
        // option; unchecking removes the value.
        form.startWithWindowsBox.Checked = true;
        Assert.Equal(($"\"{Application.ExecutablePath}\"", true), (RunValue(), Saved().StartWithWindows));
        form.startWithWindowsBox.Checked = false;
        Assert.Null(RunValue());
    }

    [Fact]
    public void Support_DialogShowsThePackStrings()
    {
        using var form = ShowForm();
        ChooseSecondPack(form);
        var texts = "";
        // ShowDialog blocks, so the check is queued to run inside the dialog's own message loop.
        // It joins the title and each panel child's text with "|", then closes the dialog so
        // PerformClick returns.
        form.BeginInvoke(new Action(() =>
        {
            foreach (var dialog in Application.OpenForms.OfType<SupportForm>().ToList())
            {
                texts = dialog.Text + string.Concat(dialog.Controls[0].Controls.Cast<Control>().Select(x => "|" + x.Text));
                dialog.Close();
            }
        }));

        form.supportButton.PerformClick();

        // The title comes from the second pack's SupportTitle; the remaining texts come from the
        // default strings.
        Assert.Matches("^Xsupport\\|If FolderMirror.*\\|Company: Garvanex\\|.*\\|Close$", texts);
    }
}
