/*
 * Collects and checks the installer's options, tests whether the agent can reach the bridge, and
 * installs or removes the agent's Windows service. SetupModel holds the logic that needs no
 * machine changes: it finds PowerShell, decodes the pairing code, validates the options, builds
 * AgentSettings, and sends a test heartbeat with the agent's client certificate. During that test,
 * the only server certificate it accepts is the one whose hash is in the pairing code. SetupCore
 * makes the changes. Install validates the options, stops any existing service, copies the
 * program, saves settings, registers the service and starts it. Uninstall removes these pieces
 * again and schedules files that are in use for deletion at reboot.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using ALNOLIA.HealthAgent;
using ALNOLIA.HealthAgent.Service;
using Microsoft.Win32;
using SInv.Core;

namespace ALNOLIA.HealthAgent.Setup;

/// <summary>What the wizard collects.</summary>
public sealed record SetupOptions
{
    public PairingCode? Pairing { get; init; }
    public string DeviceName { get; init; } = Environment.MachineName;

    /// <summary>Installed PowerShell: pwsh.exe or powershell.exe.</summary>
    public string PowerShellPath { get; init; } = SetupModel.PowerShells().FirstOrDefault().Path ?? "";

    public bool LocalSystem { get; init; }

    /// <summary>
    /// Both defaults, 900 seconds and 65,536 characters, lie inside the ranges that Validate
    /// accepts.
    /// </summary>
    public int MaxTimeoutSeconds { get; init; } = 900;
    public int MaxOutputCharacters { get; init; } = 64 * 1024;
}

/// <summary>Pure model bits of the installer, testable without WPF.</summary>
public static class SetupModel
{
    /// <summary>Installed PowerShells as (label, path), pwsh 7 first.</summary>
    public static List<(string Label, string Path)> PowerShells()
    {
        // The search order is pwsh 7, then 7-preview, then Windows PowerShell 5.1. Because of this
        // order, SetupOptions picks pwsh 7 as its default whenever it is installed.
        List<(string, string)> found = [];
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        foreach (string flavour in new[] { "7", "7-preview" })
        {
            string path = Path.Combine(pf, "PowerShell", flavour, "pwsh.exe");
            if (File.Exists(path)) found.Add(($"PowerShell 7 ({path})", path));
        }
        string ps5 = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            @"WindowsPowerShell\v1.0\powershell.exe");
        if (File.Exists(ps5)) found.Add(("Windows PowerShell 5.1", ps5));
        return found;
    }

    public static PairingCode ParsePairing(string text)
    {
        // Any decoding or validation exception passes straight to the caller. No partial pairing
        // is ever returned.
        PairingCode pairing = Codes.Decode<PairingCode>(text, "dkgha-kopplung:");
        pairing.Validate();
        return pairing;
    }

    /// <summary>Semantic input validation.</summary>
    public static void Validate(SetupOptions o)
    {
        // The checks run in order, and the first one that fails throws an InvalidDataException
        // with a message the user can read.
        if (o.Pairing is null) throw new InvalidDataException(Lang.T("Bitte den Kopplungscode aus der App einfügen."));
        o.Pairing.Validate();
        if (string.IsNullOrWhiteSpace(o.DeviceName) || o.DeviceName.Length > 120)
            throw new InvalidDataException(Lang.T("Bitte einen Gerätenamen mit höchstens 120 Zeichen angeben."));
        // Reject a wrong interpreter here instead of failing silently at run time.
        if (!Path.IsPathFullyQualified(o.PowerShellPath) || !File.Exists(o.PowerShellPath)
            || Path.GetFileName(o.PowerShellPath).ToLowerInvariant() is not ("pwsh.exe" or "powershell.exe"))
            throw new InvalidDataException(Lang.T("Bitte die vorhandene powershell.exe bzw. pwsh.exe wählen."));
        // The timeout must be between 1 and 86,400 seconds, which is one day. Output must be
        // between 1,024 and 262,144 characters.
        if (o.MaxTimeoutSeconds is < 1 or > 86_400 || o.MaxOutputCharacters is < 1024 or > 262_144)
            throw new InvalidDataException(Lang.T("Ungültige Ausführungsgrenzen."));
    }

    /// <summary>
    /// The `!` on Pairing relies on Validate having run first, as Install does. Settings point at
    /// DataRoot with a "state" subfolder, and the device name is stored trimmed.
    /// </summary>
    public static AgentSettings Settings(SetupOptions o, AgentIdentity identity) => AgentFiles.Settings(
        SetupCore.DataRoot,
        Path.Combine(SetupCore.DataRoot, "state"),
        o.Pairing!,
        identity.AgentId,
        o.DeviceName.Trim(),
        new Dictionary<string, string> { ["powershell"] = o.PowerShellPath },
        o.MaxTimeoutSeconds,
        o.MaxOutputCharacters);

    /// <summary>How far a connection test got.</summary>
    public enum Link { Known, Unknown, WrongServer, Unreachable }

    /// <summary>Can this agent reach the bridge and is it known there?</summary>
    public static async Task<(bool IsKnown, string Message)> TestConnectionAsync(AgentIdentity identity, PairingCode pairing)
    {
        (Link link, string message) = await CheckLinkAsync(identity, pairing);
        // Only Link.Known counts as success. Unknown, WrongServer and Unreachable all give false.
        return (link == Link.Known, message);
    }

    public static async Task<(Link Link, string Message)> CheckLinkAsync(AgentIdentity identity, PairingCode pairing)
    {
        // The validation callback writes the server certificate's hash here. The catch filters
        // below read it to tell a wrong server apart from an unknown device and from no TLS
        // contact at all.
        string? seen = null;
        try
        {
            using X509Certificate2 cert = SelfSigned.LoadForTls(identity.ClientPfx);
            using HttpClientHandler handler = new()
            {
                ClientCertificates = { cert },
                ClientCertificateOptions = ClientCertificateOption.Manual,
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false,
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
                // Trust is the pairing code's certificate hash, nothing else.
                ServerCertificateCustomValidationCallback = (_, server, _, _) =>
                    (seen = server is null ? null : Codes.Sha256(server)) is not null
                    && seen.Equals(pairing.BridgeCertificateSha256, StringComparison.OrdinalIgnoreCase),
            };
            using HttpClient http = new(handler) { BaseAddress = new Uri(pairing.ServerUrl), Timeout = TimeSpan.FromSeconds(15) };
            using HttpResponseMessage response = await http.PostAsJsonAsync($"v1/agents/{identity.AgentId}/heartbeat",
                new { agentId = identity.AgentId, os = Environment.OSVersion.ToString(), sentAt = DateTimeOffset.UtcNow });
            // HTTP 204 means the bridge knows this agent, and 401 means it does not. Any other
            // status is reported as unreachable, together with its numeric code.
            return response.StatusCode switch
            {
                System.Net.HttpStatusCode.NoContent => (Link.Known, Lang.T("Verbunden: Die App kennt dieses Gerät, die Verbindung ist verschlüsselt und beidseitig geprüft.")),
                System.Net.HttpStatusCode.Unauthorized => (Link.Unknown, Lang.T("Die App ist erreichbar, kennt dieses Gerät aber noch nicht – Gerätecode in der App hinzufügen.")),
                _ => (Link.Unreachable, Lang.F("Die App antwortet mit HTTP {0}.", (int)response.StatusCode)),
            };
        }
        catch (HttpRequestException) when (seen is not null
                                           && !seen.Equals(pairing.BridgeCertificateSha256, StringComparison.OrdinalIgnoreCase))
        {
            // A hash was seen but it did not match the pairing code. The callback therefore
            // refused the server, and the first 12 hex characters… rather, the shortened form of
            // the seen hash is shown so the user can compare it.
            return (Link.WrongServer, Lang.F("Die Gegenstelle hat ein anderes Zertifikat als im Kopplungscode ({0} …) – falsche Adresse oder veralteter Kopplungscode.", Codes.Short(seen)));
        }
        catch (HttpRequestException) when (seen is not null)
        {
            // The server certificate matched, yet the request still failed, which is treated as
            // the bridge rejecting this device's client certificate.
            return (Link.Unknown, Lang.T("Die App ist erreichbar, kennt dieses Gerät aber noch nicht – Gerätecode in der App unter „Gerät hinzufügen“ einfügen."));
        }
        catch (HttpRequestException ex)
        {
            // No server certificate was ever seen, so the connection failed before TLS validation.
            // Examples are a refused port or a name that does not resolve. The inner exception's
            // message is usually the more specific one.
            return (Link.Unreachable, Lang.F("Die App ist nicht erreichbar ({0}). Läuft die App mit eingeschaltetem Health Agent, und ist der Port in der Firewall offen?", ex.InnerException?.Message ?? ex.Message));
        }
        catch (TaskCanceledException)
        {
            // The 15-second HttpClient timeout surfaces as a TaskCanceledException.
            return (Link.Unreachable, Lang.T("Keine Antwort von der App (Zeitüberschreitung). Adresse, Port und Firewall prüfen."));
        }
    }
}

/// <summary>Installs, updates and removes the agent service.</summary>
public static class SetupCore
{
    const string ServiceName = "ALNOLIAHealthAgent", DisplayName = "IT SB Health Agent";
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ServiceName;

    /// <summary>
    /// DataRoot holds the settings, identity and state under ProgramData, while ProgramDir holds
    /// the binaries under Program Files.
    /// </summary>
    public static string DataRoot { get; } = Folder(Environment.SpecialFolder.CommonApplicationData);
    static string ProgramDir { get; } = Folder(Environment.SpecialFolder.ProgramFiles);
    static string Folder(Environment.SpecialFolder root) => Path.Combine(Environment.GetFolderPath(root), "ALNOLIA", "HealthAgent");

    public sealed record Existing(PairingCode Pairing, AgentSettings Settings, AgentIdentity Identity, bool LocalSystem);

    /// <summary>
    /// Returns null when AgentFiles.Load gives nothing. LocalSystem is true only when the service's
    /// ObjectName registry value is exactly "LocalSystem", so a missing service gives false.
    /// </summary>
    public static Existing? LoadExisting(string? root) => AgentFiles.Load(root ?? DataRoot) is var (settings, identity)
        ? new(settings.Pairing, settings, identity, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + ServiceName, "ObjectName", null) is "LocalSystem")
        : null;

    public static void Install(SetupOptions options, AgentIdentity identity, Action<int, string> progress)
    {
        progress(0, Lang.T("Prüfen …"));
        SetupModel.Validate(options);
        progress(10, Lang.T("Anhalten …"));
        // The service must be stopped before copying, otherwise its files would be locked. The
        // return value decides whether sc reconfigures the service or creates it.
        bool exists = StopService();
        progress(20, Lang.T("Kopieren …"));
        // Copies the whole folder the setup is running from, Setup.exe included, overwriting older
        // files.
        Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(AppContext.BaseDirectory, ProgramDir, overwrite: true);
        progress(50, Lang.T("Speichern …"));
        AgentFiles.Save(SetupModel.Settings(options, identity), identity);
        progress(60, Lang.T("Einrichten …"));
        // sc.exe expects each option name with its trailing "=" as a separate argument. The
        // service runs as LocalService unless LocalSystem was chosen, and the password is left
        // empty for both accounts.
        Sc(exists ? "config" : "create", ServiceName, "binPath=", $"\"{Path.Combine(ProgramDir, "ALNOLIA.HealthAgent.Service.exe")}\"", "start=", "auto",
            "obj=", options.LocalSystem ? "LocalSystem" : @"NT AUTHORITY\LocalService", "password=", "", "DisplayName=", DisplayName);
        progress(70, Lang.T("Registrieren …"));
        string setup = $"\"{Path.Combine(ProgramDir, "Setup.exe")}\"";
        // The uninstall commands point at the copied Setup.exe, not at the one currently running.
        foreach ((string name, string value) in new[] { ("DisplayName", DisplayName), ("Publisher", "ALNOLIA"), ("InstallLocation", ProgramDir),
                     ("UninstallString", setup + " /uninstall"), ("QuietUninstallString", setup + " /silent /uninstall") })
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + UninstallKey, name, value);
        progress(80, Lang.T("Starten …"));
        using ServiceController service = new(ServiceName);
        service.Start();
        // Throws a System.ServiceProcess.TimeoutException if the service is not running within one
        // minute.
        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Returns true when at least one file or folder could only be scheduled for deletion at the
    /// next reboot.
    /// </summary>
    public static bool Uninstall(bool purge, Action<string> reportLine)
    {
        if (StopService())
        {
            Sc("delete", ServiceName);
            reportLine(ServiceName);
        }
        if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + UninstallKey, "DisplayName", null) is not null)
        {
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey);
            reportLine(UninstallKey);
        }
        bool reboot = false;
        // Without purge, only ProgramDir is removed. With purge, DataRoot is removed too, which
        // deletes the saved settings and identity.
        foreach (string folder in new[] { ProgramDir, DataRoot }.Take(purge ? 2 : 1).Where(Directory.Exists))
        {
            try { Directory.Delete(folder, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // In use, such as Setup.exe itself
                foreach (string left in Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories).Reverse().Append(folder))
                    reboot |= MoveFileEx(left, null, 4 /* MOVEFILE_DELAY_UNTIL_REBOOT */);
            }
            // Reported even when deletion was only scheduled and did not happen yet.
            reportLine(folder);
        }
        return reboot;
    }

    /// <summary>
    /// Returns whether the service exists at all, whatever state it was in. The wait for Stopped
    /// has no timeout.
    /// </summary>
    static bool StopService()
    {
        using ServiceController? service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == ServiceName);
        if (service is null) return false;
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped);
        }
        return true;
    }

    static void Sc(params string[] args)
    {
        using Process sc = Process.Start(new ProcessStartInfo("sc.exe", args) { RedirectStandardOutput = true, CreateNoWindow = true })!;
        // Reading all output before WaitForExit keeps sc.exe from blocking on a full output pipe.
        // On a nonzero exit code, that output becomes the exception message.
        string output = sc.StandardOutput.ReadToEnd();
        sc.WaitForExit();
        if (sc.ExitCode != 0) throw new InvalidOperationException(output.Trim());
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool MoveFileEx(string existing, string? target, int flags);
}
