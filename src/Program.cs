/*
 * Entry point of the agent's setup tool. It sets the language from the arguments and allows one
 * setup at a time per machine through a named global mutex, then chooses a mode from the
 * command-line switches. /render= passes its value to SetupWindow.Render, and /silent installs or
 * uninstalls through SetupCore without any dialogs. /uninstall asks via message boxes before
 * removing, and with no switch the SetupWindow runs as the main window. Exit codes are 0 for
 * success, 1 for a failure or an instance already running, and 2 when the user cancels.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using SInv.Core;

namespace ALNOLIA.HealthAgent.Setup;

public static class Program
{
    /// <summary>grafische Oberfläche (Standard), stille Modi für IT-Admins und Skripte</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        Lang.Code = Lang.Detect(args);
        // The mutex is requested already owned; isFirst is false when another process already
        // holds this Global name, even from another session.
        var mutex = new Mutex(initiallyOwned: true, @"Global\ALNOLIAHealthAgentSetup", out bool isFirst);
        try
        {
            if (!isFirst)
            {
                if (FlagIs("silent"))
                    return 1;
                MessageBox.Show(Lang.T("Das Setup des IT SB Health Agent ist bereits geöffnet."), "IT SB Health Agent");
                return 1;
            }

            try
            {
                string? preview = ValueOf("render");
                if (preview != null)
                {
                    // An Application object is created but never run before rendering.
                    _ = new Application();
                    return SetupWindow.Render(preview);
                }
                if (FlagIs("silent"))
                    return Silent(ValueOf, FlagIs);

                // With OnMainWindowClose, app.Run returns once the SetupWindow closes.
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                if (FlagIs("uninstall"))
                    return Uninstall();
                return app.Run(new SetupWindow());
            }
            catch (Exception ex)
            {
                // In silent mode the error message goes to stderr, so scripts never block on a
                // dialog.
                if (!FlagIs("silent"))
                    MessageBox.Show(ex.Message, "IT SB Health Agent – Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                else
                    Console.Error.WriteLine(ex.Message);
                return 1;
            }
            finally
            {
                // Only the owner may release the mutex.
                if (isFirst) mutex.ReleaseMutex();
            }
        }
        finally { mutex.Dispose(); }

        string? ValueOf(string name)
        {
            // The first argument matching the prefix wins, case-insensitively. For name "code" and
            // argument /code="AB12", skipping name.Length + 2 = 6 characters leaves "AB12" in
            // quotes, and Trim strips the quotes. Returns null when no argument matches.
            var hit = args.FirstOrDefault(a => a.StartsWith("/" + name + "=", StringComparison.OrdinalIgnoreCase));
            return hit is null ? null : hit[(name.Length + 2)..].Trim('"');
        }
        // Only an exact switch counts, so /silent=1 is not the flag.
        bool FlagIs(string name) => args.Any(a => a.Equals("/" + name, StringComparison.OrdinalIgnoreCase));
    }

    static int Silent(Func<string, string?> arg, Func<string, bool> flag)
    {
        if (flag("uninstall"))
        {
            SetupCore.Uninstall(purge: flag("purge"), reportLine: _ => { });
            return 0;
        }

        var existing = SetupCore.LoadExisting(null);

        // A nonempty /code is parsed first, then the existing pairing is reused. With neither, it
        // throws; an empty /code= falls through to the existing pairing.
        var code = arg("code") is { Length: > 0 } c ? SetupModel.ParsePairing(c)
            : existing?.Pairing
            ?? throw new InvalidDataException(Lang.T("Bitte /code=<Kopplungscode> angeben."));
        // Each setting comes from the command line, then the existing install, then a default: the
        // machine name, or the first detected PowerShell path, else an empty string.
        var options = new SetupOptions
        {
            Pairing = code,
            DeviceName = arg("name") ?? existing?.Settings.DeviceName ?? Environment.MachineName,
            PowerShellPath = arg("powershell")
                             ?? existing?.Settings.Interpreters.GetValueOrDefault("powershell")
                             ?? SetupModel.PowerShells().FirstOrDefault().Path ?? "",
            LocalSystem = flag("system") || (existing?.LocalSystem ?? false)
        };

        // The existing key identity is reused so the device stays paired; the using disposes it
        // when Silent returns.
        using var identity = existing?.Identity
            ?? AgentIdentity.Create(options.DeviceName, null);
        SetupCore.Install(options, identity, (_, _) => { });

        // Written only after Install has succeeded; the file holds the device code text and a
        // newline.
        if (arg("devicecode") is { Length: > 0 } codeFile)
            File.WriteAllText(codeFile, identity.DeviceCodeText(options.DeviceName, ["powershell"]) + Environment.NewLine);
        return 0;
    }

    static int Uninstall()
    {
        if (MessageBox.Show(
                Lang.F("{0} von diesem Computer entfernen?\n\n" +
                "Der Dienst wird beendet; ein laufender Auftrag wird abgebrochen.",
                "IT SB Health Agent"),
                "IT SB Health Agent", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return 2;

        // Yes keeps the data folder, No purges it too, and Cancel aborts with 2.
        var keep = MessageBox.Show(
            Lang.F("Konfiguration, Schlüssel und Auftragsjournal behalten?\n\n" +
            "Ja = behalten (eine spätere Installation ist dann ohne neues Koppeln möglich)\n" +
            "Nein = ebenfalls löschen (das Gerät muss in der App entfernt und bei Bedarf neu gekoppelt werden)\n\nOrdner: {0}",
            SetupCore.DataRoot),
            "IT SB Health Agent", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (keep == MessageBoxResult.Cancel)
            return 2;

        // The returned flag says whether some files remain until the next reboot; it picks the
        // closing message.
        bool rebootTold = SetupCore.Uninstall(purge: keep == MessageBoxResult.No, reportLine: _ => { });
        MessageBox.Show(
            Lang.F("{0} wurde entfernt.{1}{2}", "IT SB Health Agent",
                keep == MessageBoxResult.Yes
                    ? Lang.T("\nKonfiguration, Schlüssel und Auftragsjournal sind erhalten geblieben.")
                    : "",
                rebootTold ? Lang.T("\nEinige Dateien werden beim nächsten Windows-Neustart entfernt.") : ""),
            "IT SB Health Agent", MessageBoxButton.OK, MessageBoxImage.Information);
        return 0;
    }
}
