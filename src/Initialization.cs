/*
 * Keeps one copy of the app running through a named system mutex and, when the process lacks
 * administrator rights, can relaunch it elevated. SingleInstance owns the mutex for as long as it
 * lives. AcquireInstance takes it first; after a confirmed restart it releases it, so the elevated
 * copy can claim it. If the launch fails or is declined, it takes the mutex again and the current
 * process continues in standard mode. The caller owns the returned instance and disposes it on
 * exit.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace ecomode;

sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide namespace, so a copy running in
    /// another Windows session also holds it.
    /// </summary>
    internal const string Name = @"Global\QuabeTo.EcoMode";

    private readonly Mutex _mutex;

    private SingleInstance(Mutex mutex) => _mutex = mutex;

    public static SingleInstance? TryAcquire(string name = Name)
    {
        try
        {
            // owns is true only when this call created the mutex and so holds it; opening an
            // existing mutex of the same name leaves owns false.
            var mutex = new Mutex(initiallyOwned: true, name, out var owns);
            if (owns)
                return new(mutex);
            mutex.Dispose();
        }
        catch (UnauthorizedAccessException)
        {
        }
        // Reached both when another process holds the mutex and when opening it is denied, and
        // both read as already running.
        return null;
    }

    public void Dispose()
    {
        // ReleaseMutex works only on the thread that acquired the mutex, so Dispose must run on
        // that thread.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}

static class StartupElevation
{
    internal static string Confirmation =>
        Localizer.Translate("EcoMode is running without Administrator privileges.\r\n\r\n")
        + Localizer.Translate(
            "Restart as Administrator to enable power-plan changes and Edge/Chrome policies, and to restore system settings.\r\n\r\n"
        )
        + Localizer.Translate(
            "Windows will ask for permission. Choose No to continue with user GPU preferences and accessible processes only."
        );

    internal static SingleInstance? AcquireInstance(
        bool isAdmin,
        Func<bool> confirmRestart,
        Action<string, MessageBoxIcon> notify,
        string mutexName = SingleInstance.Name,
        Func<ProcessStartInfo, bool>? launch = null,
        bool automaticStartup = false
    )
    {
        var instance = SingleInstance.TryAcquire(mutexName);
        try
        {
            if (instance is null)
            {
                if (!automaticStartup)
                    NotifyAlreadyRunning(notify);
                return null;
            }

            // Administrators, automatic startups and users who decline the prompt keep the mutex
            // and continue as they are; an automatic startup is never prompted.
            if (isAdmin || automaticStartup || !confirmRestart())
                return instance;

            string? failure = null;
            try
            {
                var start = CreateStartInfo(
                    Environment.ProcessPath ?? throw new InvalidOperationException(Localizer.Translate("The app path is unavailable.")),
                    Environment.GetCommandLineArgs(),
                    AppContext.BaseDirectory
                );
                // The mutex is released before launching; otherwise the elevated copy would find
                // it held and stop as already running.
                instance.Dispose();
                instance = null;

                // A successful launch returns null so this copy exits and leaves the mutex to the
                // elevated one.
                if ((launch ?? Launch)(start))
                    return null;
                failure = Localizer.Translate("Windows did not start the elevated app.");
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }

            // After a declined or failed launch the mutex is taken again; if another process
            // claimed it in the meantime, the user is told an instance is running instead of
            // seeing the restart warning.
            instance ??= SingleInstance.TryAcquire(mutexName);
            if (instance is null)
                NotifyAlreadyRunning(notify);
            else if (failure is not null)
                notify(
                    Localizer.Translate("EcoMode could not restart as Administrator. It will continue in standard mode.\r\n\r\n")
                        + failure,
                    MessageBoxIcon.Warning
                );
            return instance;
        }
        catch
        {
            // An unexpected exception releases any held mutex before rethrowing, so a later start
            // is not blocked by this process.
            instance?.Dispose();
            throw;
        }
    }

    internal static ProcessStartInfo CreateStartInfo(
        string executable,
        string[] commandLine,
        string workingDirectory
    )
    {
        // Only absolute paths pass: "app.exe" throws, while "C:\Apps\app.exe" is accepted.
        if (!Path.IsPathFullyQualified(executable))
            throw new InvalidOperationException(Localizer.Translate("The app path must be absolute."));

        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = workingDirectory
        };

        // When this application is running through dotnet.exe, argument zero is the
        // assembly path. Re-run the host as dotnet.exe (not as the assembly) so the
        // elevated process gets the same runtime and preserves Windows quoting.
        if (string.Equals(Path.GetFileNameWithoutExtension(executable), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            if (commandLine.Length == 0 || string.IsNullOrWhiteSpace(commandLine[0]))
                throw new InvalidOperationException(Localizer.Translate("The app assembly path is unavailable."));
            // Example: dotnet.exe with arguments ["app.dll", "--x"] gives ArgumentList ["<current
            // dir>\app.dll", "--x"], with the assembly resolved against the current directory.
            start.ArgumentList.Add(Path.GetFullPath(commandLine[0]));
        }

        // Argument zero is the program or assembly itself, so only the later arguments are
        // forwarded; ArgumentList quotes each entry on its own.
        foreach (var arg in commandLine.Skip(1))
            start.ArgumentList.Add(arg);
        return start;
    }

    private static bool Launch(ProcessStartInfo start)
    {
        using var process = Process.Start(start);
        // Process.Start returns null when no new process was started, which counts as failure; the
        // process handle is disposed at once because only success matters.
        return process != null;
    }

    private static void NotifyAlreadyRunning(Action<string, MessageBoxIcon> notify) =>
        notify(
            Localizer.Translate(
                "EcoMode is already running in this or another Windows session. Open it from the notification area, or close that instance before starting another."
            ),
            MessageBoxIcon.Information
        );
}
