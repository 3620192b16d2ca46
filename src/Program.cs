/*
 * Keeps the WinForms app to one instance per session. The first process owns a named mutex,
 * creates a named auto-reset event and runs the main form, while a background thread waits on that
 * event and asks the form to restore itself. A later launch finds the mutex taken, signals the
 * event and exits. When the form closes, a shutdown event stops the listener and Main waits up to
 * a second for it.
 */
namespace FolderMirror;

internal static class Program
{
    private const string SingleInstanceMutexName = @"Local\Garvanex.FolderMirror.SingleInstance";
    private const string ShowMainWindowEventName = @"Local\Garvanex.FolderMirror.ShowMainWindow";

    [STAThread]
    private static void Main()
    {
        // createdNew is false when another process in this session already created the mutex; the
        // using holds it until Main returns.
        using var singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            TryActivateRunningInstance();
            return;
        }

        using var showMainWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowMainWindowEventName);
        using var shutdownEvent = new ManualResetEvent(false);

        ApplicationConfiguration.Initialize();

        using var mainForm = new MainForm();
        var listenerThread = new Thread(() => ListenForActivation(showMainWindowEvent, shutdownEvent, mainForm))
        {
            IsBackground = true,
            Name = "FolderMirror.SingleInstanceListener"
        };
        listenerThread.Start();

        Application.Run(mainForm);
        shutdownEvent.Set();
        listenerThread.Join(1000);
    }

    private static void TryActivateRunningInstance()
    {
        // Retries for about a second because the first instance may own the mutex before it has
        // created the event; any other failure gives up silently.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                using var existingEvent = EventWaitHandle.OpenExisting(ShowMainWindowEventName);
                existingEvent.Set();
                return;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Thread.Sleep(100);
            }
            catch
            {
                return;
            }
        }
    }

    private static void ListenForActivation(EventWaitHandle showMainWindowEvent, WaitHandle shutdownEvent, MainForm mainForm)
    {
        WaitHandle[] handles = [showMainWindowEvent, shutdownEvent];

        while (true)
        {
            var signaledIndex = WaitHandle.WaitAny(handles);
            // Index 1 is the shutdown event, which Main sets after Application.Run returns.
            if (signaledIndex == 1)
            {
                return;
            }

            if (mainForm.IsDisposed)
            {
                return;
            }

            try
            {
                if (mainForm.IsHandleCreated)
                {
                    mainForm.BeginInvoke(new Action(mainForm.RestoreFromExternalLaunch));
                }
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (InvalidOperationException)
            {
                return;
            }
        }
    }
}
