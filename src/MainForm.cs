/*
 * Runs a window that keeps a list of source and destination folder pairs and mirrors each filled
 * pair with its own robocopy process (/MIR /MON:1). Settings are read from a JSON file under the
 * roaming application data folder at construction, and written back on option changes, on start
 * and on close. Each row's MirrorRowState holds its controls, process, timers and status. While
 * mirroring is on, an edited row restarts alone, 1.5 s after its last edit. A row's status moves
 * from Starting, with a spinner, to Active after 2 s, or to Error or Idle. Every visible string
 * comes from the localization, so a language change redraws all labels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Timer = System.Windows.Forms.Timer;

namespace FolderMirror;

internal sealed class MainForm : Form
{
    /// <summary>
    /// The Starting status shows one of these characters. Every 120 ms the index advances modulo
    /// the length, 4, so it cycles 0, 1, 2, 3, 0.
    /// </summary>
    private const string SpinnerFrames = "|/-\\";
    /// <summary>
    /// Language packs are read from a Languages folder beside the executable, so packs dropped
    /// there can be picked up on the next reload.
    /// </summary>
    private readonly FolderMirrorLocalization localization = new(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages"));
    /// <summary>
    /// Only the file name is fixed: SaveSettings creates the FolderMirror directory each time
    /// before writing.
    /// </summary>
    private readonly string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FolderMirror", "settings.json");
    private readonly AppSettings settings;
    private readonly Panel rowsPanel = new() { Dock = DockStyle.Fill, AutoScroll = true };
    /// <summary>
    /// Order is meaningful: a row's index plus one is the mirror number shown in its Active status,
    /// and the last row is the one whose first text triggers a new empty row.
    /// </summary>
    internal readonly List<MirrorRowState> rows = new();
    internal readonly Button startButton = new() { AutoSize = true };
    internal readonly Button supportButton = new() { AutoSize = true };
    internal readonly CheckBox startWithWindowsBox = new() { AutoSize = true };
    internal readonly CheckBox autoStartBox = new() { AutoSize = true };
    internal readonly ComboBox languageBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly ContextMenuStrip cloudMenu = new();
    /// <summary>
    /// True from a start that found at least one filled pair until StopMirroring. It picks the
    /// Start or Stop button text and decides whether edits arm a restart timer.
    /// </summary>
    private bool mirroring;

    public MainForm()
    {
        // Settings are loaded first because the saved language code is applied two lines later;
        // Reload must fill the pack list before SetLanguage picks from it.
        settings = LoadSettings();
        localization.Reload();
        localization.SetLanguage(settings.LanguageCode);
        ClientSize = new Size(960, 320);
        // Both check states are set before their CheckedChanged handlers are attached below, so
        // restoring them neither writes the registry nor rewrites the settings file.
        startWithWindowsBox.Checked = settings.StartWithWindows;
        autoStartBox.Checked = settings.AutoStartMirroring;
        // Filling the list also runs before SelectedIndexChanged is subscribed, so selecting the
        // current pack here saves nothing.
        FillLanguages();

        startButton.Click += (_, _) =>
        {
            if (mirroring)
                StopMirroring();
            else
                StartMirroring();
        };
        supportButton.Click += (_, _) => ShowSupport();
        startWithWindowsBox.CheckedChanged += (_, _) =>
        {
            // The executable path is quoted so a path with spaces stays one command. DeleteValue
            // with false does nothing when the value is absent instead of throwing.
            using var runKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (startWithWindowsBox.Checked)
                runKey.SetValue("FolderMirror", $"\"{Application.ExecutablePath}\"");
            else
                runKey.DeleteValue("FolderMirror", false);
            SaveSettings();
        };
        autoStartBox.CheckedChanged += (_, _) => SaveSettings();
        // Reloading on every drop-down lets a pack added while the program runs appear without a
        // restart.
        languageBox.DropDown += (_, _) =>
        {
            localization.Reload();
            FillLanguages();
        };
        languageBox.SelectedIndexChanged += (_, _) =>
        {
            // FillLanguages reselects the current pack, which raises this event; the code
            // comparison turns that, and a null selection, into no work and no save.
            if (languageBox.SelectedItem is not FolderMirrorLanguagePack pack || pack.Code == localization.CurrentLanguageCode)
                return;

            localization.SetLanguage(pack.Code);
            ApplyLanguage();
            SaveSettings();
        };

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        toolbar.Controls.AddRange(new Control[] { startButton, supportButton, startWithWindowsBox, autoStartBox, languageBox });
        // The fill panel is added before the top toolbar so docking places the toolbar first and
        // the rows take the remaining space.
        Controls.Add(rowsPanel);
        Controls.Add(toolbar);
        foreach (var pair in settings.Mirrors)
            AddRow(pair);
        // One empty row always follows the saved pairs, so there is a place to type a new pair.
        AddRow(null);
        ApplyLanguage();

        // Auto-start waits for the first showing, so the rows exist and timers run in the form's
        // message loop.
        Shown += (_, _) =>
        {
            if (settings.AutoStartMirroring)
                StartMirroring();
        };
        // Processes are stopped before saving, and the rows' current text is what gets saved.
        FormClosing += (_, _) =>
        {
            StopMirroring();
            SaveSettings();
        };
    }

    /// <summary>
    /// Brings a hidden or minimized window back to normal size and gives it focus.
    /// </summary>
    public void RestoreFromExternalLaunch()
    {
        Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// A missing file, unreadable JSON or a JSON null all give default settings instead of an
    /// exception.
    /// </summary>
    private AppSettings LoadSettings()
    {
        try
        {
            return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(settingsPath)) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// Mirrors is rebuilt from rows with both paths filled; half-filled rows are dropped. Each pair
    /// keeps its row's CreatedUtc, so that time survives restarts.
    /// </summary>
    private void SaveSettings()
    {
        settings.Mirrors = rows.Select(JobFor).Where(IsFilled)
            .Select(x => new MirrorPairSetting { Source = x.Source, Destination = x.Destination, CreatedUtc = x.State.CreatedUtc })
            .ToList();
        settings.LanguageCode = localization.CurrentLanguageCode;
        settings.StartWithWindows = startWithWindowsBox.Checked;
        settings.AutoStartMirroring = autoStartBox.Checked;
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(settingsPath, JsonConvert.SerializeObject(settings));
    }

    /// <summary>
    /// If no pack has the current code, SelectedItem becomes null and the box shows nothing
    /// selected.
    /// </summary>
    private void FillLanguages()
    {
        languageBox.Items.Clear();
        languageBox.Items.AddRange(localization.Languages.ToArray<object>());
        languageBox.SelectedItem = localization.Languages.FirstOrDefault(x => x.Code == localization.CurrentLanguageCode);
    }

    /// <summary>
    /// Status labels are redrawn through SetStatus with each row's current status, so Active or
    /// Error text switches language too.
    /// </summary>
    private void ApplyLanguage()
    {
        Text = localization.Get("AppTitle");
        startButton.Text = localization.Get(mirroring ? "Stop" : "Start");
        supportButton.Text = localization.Get("Support");
        startWithWindowsBox.Text = localization.Get("StartWithWindows");
        autoStartBox.Text = localization.Get("AutoStartMirroring");
        foreach (var state in rows)
        {
            state.SourceButton.Text = localization.Get("BrowseSource");
            state.DestinationButton.Text = localization.Get("BrowseDestination");
            state.CloudButton.Text = localization.Get("Cloud");
            SetStatus(state, state.Status);
        }
    }

    private void AddRow(MirrorPairSetting? saved)
    {
        // Only the first three columns get styles: the two text box columns share the leftover
        // width 50/50 around the source button.
        var row = new TableLayoutPanel { ColumnCount = 6, Dock = DockStyle.Top, AutoSize = true };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        row.ColumnStyles.Add(new ColumnStyle());
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var state = new MirrorRowState(
            row,
            new TextBox { Dock = DockStyle.Fill, Text = saved?.Source },
            new Button { AutoSize = true },
            new TextBox { Dock = DockStyle.Fill, Text = saved?.Destination },
            new Button { AutoSize = true },
            new Button { AutoSize = true },
            new Label { AutoSize = true })
        {
            // Only the very first row created is primary, and RowEdited never removes it when
            // emptied. A saved CreatedUtc is kept; a new row takes the current time.
            IsPrimaryRow = rows.Count == 0,
            CreatedUtc = saved?.CreatedUtc ?? DateTime.UtcNow
        };
        row.Controls.AddRange(new Control[] { state.SourceTextBox, state.SourceButton, state.DestinationTextBox, state.DestinationButton, state.CloudButton, state.StatusLabel });

        // A source edit recomputes the destination only when a base folder was picked; see
        // ShowDestination.
        state.SourceTextBox.TextChanged += (_, _) =>
        {
            ShowDestination(state);
            RowEdited(state);
        };
        state.DestinationTextBox.TextChanged += (_, _) =>
        {
            // UpdatingDestination marks writes made by ShowDestination. Any other edit, such as
            // typing, drops the base folder, so later source edits leave a typed destination
            // alone.
            if (!state.UpdatingDestination)
                state.DestinationBasePath = null;
            RowEdited(state);
        };
        // A cancelled dialog returns null and the current text is kept.
        state.SourceButton.Click += (_, _) => state.SourceTextBox.Text = BrowseFolder(state.SourceTextBox.Text) ?? state.SourceTextBox.Text;
        state.DestinationButton.Click += (_, _) =>
        {
            if (BrowseFolder(state.DestinationTextBox.Text) is { } path)
                SetDestinationBase(state, path);
        };
        state.CloudButton.Click += (_, _) => ShowCloudMenu(state);

        rows.Add(state);
        rowsPanel.Controls.Add(row);
        // Top-docked rows stack in reverse order, so each new one goes to the bottom.
        row.BringToFront();
    }

    /// <summary>
    /// Runs after every text change of a row, so the rules apply keystroke by keystroke.
    /// </summary>
    private void RowEdited(MirrorRowState state)
    {
        var empty = state.SourceTextBox.Text.Length == 0 && state.DestinationTextBox.Text.Length == 0;
        if (empty && !state.IsPrimaryRow)
        {
            // An emptied non-primary row is stopped first, so its process and timers end, then
            // disposing its panel takes the controls off the form.
            StopRow(state);
            rows.Remove(state);
            state.Row.Dispose();
            return;
        }

        // Text in the last row appends a new empty row. ApplyLanguage follows because AddRow
        // leaves the new buttons without text.
        if (!empty && state == rows[^1])
        {
            AddRow(null);
            ApplyLanguage();
        }

        if (mirroring)
        {
            // Each edit disposes the previous timer, so a row restarts 1.5 s after its last edit,
            // not once per keystroke.
            state.DynamicStartTimer?.Dispose();
            state.DynamicStartTimer = StartTimer(1500, (_, _) => RestartIfChanged(state));
        }
    }

    private static string? BrowseFolder(string selectedPath)
    {
        using var dialog = new FolderBrowserDialog { SelectedPath = selectedPath };
        return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
    }

    private static void SetDestinationBase(MirrorRowState state, string path)
    {
        state.DestinationBasePath = path;
        ShowDestination(state);
    }

    /// <summary>
    /// Example: base /cloud and source " /data/music/ " trim to /data/music, whose file name is
    /// music, giving /cloud/music. Trimming the trailing separator matters because the file name of
    /// /data/music/ is empty.
    /// </summary>
    private static void ShowDestination(MirrorRowState state)
    {
        if (state.DestinationBasePath == null)
            return;

        var source = state.SourceTextBox.Text.Trim().TrimEnd('/', '\\');
        // The flag is raised around the assignment so the destination TextChanged handler keeps
        // DestinationBasePath.
        state.UpdatingDestination = true;
        state.DestinationTextBox.Text = Path.Combine(state.DestinationBasePath, Path.GetFileName(source));
        state.UpdatingDestination = false;
    }

    private void ShowCloudMenu(MirrorRowState state)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        cloudMenu.Items.Clear();
        // Only folders that exist are offered. An unset environment variable becomes an empty
        // path, which Directory.Exists reports as missing.
        foreach (var location in new[]
        {
            new CloudLocation("OneDrive", Environment.GetEnvironmentVariable("OneDrive") ?? ""),
            new CloudLocation("Dropbox", Path.Combine(profile, "Dropbox")),
            new CloudLocation("Google Drive", Path.Combine(profile, "Google Drive")),
            new CloudLocation("iCloud Drive", Path.Combine(profile, "iCloudDrive"))
        }.Where(x => Directory.Exists(x.Path)))
            cloudMenu.Items.Add(localization.Get("CloudLocation", location.Provider, location.Path), null, (_, _) => SetDestinationBase(state, location.Path));
        // Picking an entry makes that folder the row's destination base; with none found, a
        // message box replaces the menu.
        if (cloudMenu.Items.Count == 0)
            MessageBox.Show(this, localization.Get("NoCloudLocations"), Text);
        else
            cloudMenu.Show(state.CloudButton, new Point(0, state.CloudButton.Height));
    }

    /// <summary>
    /// Builds SupportPromptContent from its first constructor's parameters in order. Each
    /// parameter's text comes from the key "Support" plus the parameter name, so a parameter named
    /// Title reads SupportTitle. A new parameter needs that key in the packs.
    /// </summary>
    private void ShowSupport()
    {
        // A string's key is "Support" and the record member's name.
        var keys = typeof(SupportPromptContent).GetConstructors()[0].GetParameters();
        using var dialog = new SupportForm((SupportPromptContent)Activator.CreateInstance(
            typeof(SupportPromptContent), keys.Select(x => (object)localization.Get("Support" + x.Name)).ToArray()));
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Both paths are trimmed, so the comparisons in RestartIfChanged and IsFilled ignore
    /// surrounding spaces.
    /// </summary>
    private static MirrorJob JobFor(MirrorRowState state) => new(state, state.SourceTextBox.Text.Trim(), state.DestinationTextBox.Text.Trim());

    private static bool IsFilled(MirrorJob job) => job.Source.Length > 0 && job.Destination.Length > 0;

    private void StartMirroring()
    {
        // Saving happens before the check, so even a start with no pairs stores the rows.
        SaveSettings();
        var jobs = rows.Select(JobFor).Where(IsFilled).ToList();
        if (jobs.Count == 0)
        {
            MessageBox.Show(this, localization.Get("NoMirrorPairs"), Text);
            return;
        }

        // The flag is set before ApplyLanguage so the button already reads Stop while the jobs
        // start.
        mirroring = true;
        ApplyLanguage();
        jobs.ForEach(StartJob);
    }

    /// <summary>
    /// Every row returns to Idle, including rows in Error and rows that were never started.
    /// </summary>
    private void StopMirroring()
    {
        mirroring = false;
        ApplyLanguage();
        rows.ForEach(StopRow);
    }

    private void RestartIfChanged(MirrorRowState state)
    {
        // The timer is only stopped here, so it does not fire again; StopRow or the next edit
        // disposes it.
        state.DynamicStartTimer!.Stop();
        var job = JobFor(state);
        // Unchanged paths keep the running process. A row stopped by an error has null active
        // paths, so a later edit that leaves it filled retries it.
        if (job.Source == state.ActiveSource && job.Destination == state.ActiveDestination)
            return;

        // A row edited to a half-empty pair is stopped and stays Idle.
        StopRow(state);
        if (IsFilled(job))
            StartJob(job);
    }

    private void StartJob(MirrorJob job)
    {
        var state = job.State;
        // Example: the third row shows as mirror 3, even if an earlier row is not mirroring.
        state.MirrorNumber = rows.IndexOf(state) + 1;
        state.HadRuntimeError = false;
        // A missing source sets Error without starting a process. The destination, by contrast, is
        // created.
        if (!Directory.Exists(job.Source))
        {
            SetError(state, localization.Get("SourceMissing", job.Source));
            return;
        }

        Process process;
        try
        {
            Directory.CreateDirectory(job.Destination);
            // /MIR makes the destination match the source, deleting extra files. /MON keeps
            // robocopy running and copying again after changes, so exiting is reported as an
            // error.
            process = Process.Start(new ProcessStartInfo("robocopy", $"\"{job.Source}\" \"{job.Destination}\" /MIR /MON:1") { UseShellExecute = false, CreateNoWindow = true })!;
        }
        catch (Exception exception)
        {
            SetError(state, exception.Message);
            return;
        }

        // Exited is raised on the form's thread, so its handler can update controls.
        process.SynchronizingObject = this;
        process.Exited += (_, _) =>
        {
            // A process the program stopped is no longer the row's: no error.
            if (state.RunningProcess == process)
                SetError(state, localization.Get("ProcessExited", process.ExitCode));
        };
        process.EnableRaisingEvents = true;
        state.RunningProcess = process;
        state.ActiveSource = job.Source;
        state.ActiveDestination = job.Destination;
        // The handler is kept so StopTimers can detach it before disposing the spinner timer.
        state.SpinnerTickHandler = (_, _) =>
        {
            state.SpinnerFrame = (state.SpinnerFrame + 1) % SpinnerFrames.Length;
            SetStatus(state, state.Status);
        };
        state.SpinnerTimer = StartTimer(120, state.SpinnerTickHandler);
        // After 2 s both timers end. Active is shown only if the process still runs; if it exited
        // sooner, Exited has already set Error.
        state.ActivationTimer = StartTimer(2000, (_, _) =>
        {
            StopTimers(state);
            if (state.RunningProcess is { HasExited: false })
                SetStatus(state, MirrorRowStatus.Active);
        });
        SetStatus(state, MirrorRowStatus.Starting);
    }

    /// <summary>
    /// Used by Stop, by removing or restarting a row, and by SetError.
    /// </summary>
    private void StopRow(MirrorRowState state)
    {
        var process = state.RunningProcess;
        // The reference is cleared before Kill, so the Exited handler sees a process that is no
        // longer the row's.
        state.RunningProcess = null;
        if (process is { HasExited: false })
            process.Kill();
        process?.Dispose();
        state.DynamicStartTimer?.Dispose();
        state.DynamicStartTimer = null;
        StopTimers(state);
        state.ActiveSource = state.ActiveDestination = null;
        SetStatus(state, MirrorRowStatus.Idle);
    }

    /// <summary>
    /// StopRow sets Idle, so the error fields and Error status must come after it or they would be
    /// overwritten.
    /// </summary>
    private void SetError(MirrorRowState state, string message)
    {
        StopRow(state);
        state.HadRuntimeError = true;
        state.LastRuntimeError = message;
        SetStatus(state, MirrorRowStatus.Error);
    }

    /// <summary>
    /// The status is stored as well as shown, so ApplyLanguage and the spinner tick can redraw the
    /// same status later.
    /// </summary>
    private void SetStatus(MirrorRowState state, MirrorRowStatus status)
    {
        state.Status = status;
        state.StatusLabel.Text = status switch
        {
            MirrorRowStatus.Starting => localization.Get("StatusStarting", SpinnerFrames[state.SpinnerFrame]),
            MirrorRowStatus.Active => localization.Get("StatusActive", state.MirrorNumber),
            MirrorRowStatus.Error => localization.Get("StatusError", state.LastRuntimeError ?? ""),
            _ => localization.Get("StatusIdle")
        };
    }

    /// <summary>
    /// The timer ticks on the UI thread. The caller owns it and must dispose it.
    /// </summary>
    private static Timer StartTimer(int interval, EventHandler tick)
    {
        var timer = new Timer { Interval = interval };
        timer.Tick += tick;
        timer.Start();
        return timer;
    }

    /// <summary>
    /// DynamicStartTimer is left alone here; StopRow disposes it separately.
    /// </summary>
    private static void StopTimers(MirrorRowState state)
    {
        if (state.SpinnerTimer != null)
            state.SpinnerTimer.Tick -= state.SpinnerTickHandler;
        state.SpinnerTimer?.Dispose();
        state.ActivationTimer?.Dispose();
        state.SpinnerTimer = state.ActivationTimer = null;
        state.SpinnerTickHandler = null;
    }
}
