/*
 * xUnit tests covering pairing-code parsing, option validation, the connection check against a
 * local Bridge, the save and load round trip of agent files, and the language switch. The
 * connection test builds a Bridge whose certificate hash goes into the pairing code, then
 * registers the agent through its device code. Lang.Code is static, so the language test sets it
 * back to "de" when done.
 */
using ALNOLIA.HealthAgent.Service;
using SInv.Core;
using Xunit;
using static ALNOLIA.HealthAgent.Setup.SetupModel;

namespace ALNOLIA.HealthAgent.Setup.Tests;

public class SetupTests
{
    /// <summary>
    /// Sixty-four 'a' characters satisfy the hex-length rule.
    /// </summary>
    static readonly PairingCode Pairing = new("https://bridge/", new string('a', 64));

    [Fact]
    public void PairingCodeIsChecked()
    {
        // A leading space and an uppercase prefix are both accepted, and record value equality
        // compares the round trip.
        Assert.Equal(Pairing, ParsePairing(" " + Codes.Encode(Pairing, "DKGHA-kopplung:")));
        // The cases are, in order: the device-code prefix, an http URL, a two-character hash, and
        // a non-Base64 character after the prefix.
        foreach (string bad in new[] { Codes.Encode(Pairing, "dkgha-geraet:"), Codes.Encode(Pairing with { ServerUrl = "http://b/" }, "dkgha-kopplung:"),
                     Codes.Encode(Pairing with { BridgeCertificateSha256 = "ab" }, "dkgha-kopplung:"), "dkgha-kopplung:%" })
            Assert.Throws<InvalidDataException>(() => ParsePairing(bad));
    }

    [Fact]
    public void OptionsAreValidated()
    {
        string pwsh = Path.Combine(Directory.CreateTempSubdirectory().FullName, "pwsh.exe");
        // Validate accepts an empty file with this name, while the test host's own executable is
        // rejected.
        File.WriteAllText(pwsh, "");
        SetupOptions good = new() { Pairing = Pairing, DeviceName = "PC", PowerShellPath = pwsh };
        Validate(good);
        // The rejected cases are a missing pairing, a blank name, a name of 121 characters, and a
        // path that is not PowerShell.
        foreach (var bad in new[] { good with { Pairing = null }, good with { DeviceName = " " }, good with { DeviceName = new('x', 121) },
                     good with { PowerShellPath = Environment.ProcessPath } })
            Assert.Throws<InvalidDataException>(() => Validate(bad));
    }

    [Fact]
    public async Task ConnectionTestFollowsTheBridge()
    {
        await using Bridge bridge = new();
        using var identity = AgentIdentity.Create("PC", null);
        PairingCode pairing = new(bridge.Url, Codes.Sha256(bridge.Certificate));
        async Task<Link> Check(PairingCode to) => (await CheckLinkAsync(identity, to)).Link;
        // Before Add, the bridge does not know the agent id and answers Unauthorized.
        Assert.Equal(Link.Unknown, await Check(pairing));
        bridge.Add(identity.DeviceCodeText("PC", ["powershell"]));
        Assert.True((await TestConnectionAsync(identity, pairing)).IsKnown);
        Assert.Equal(Link.WrongServer, await Check(pairing with { BridgeCertificateSha256 = new('b', 64) }));
        // Nothing listens on loopback port 1, so the connection fails.
        Assert.Equal(Link.Unreachable, await Check(pairing with { ServerUrl = "https://127.0.0.1:1/" }));
    }

    [Fact]
    public void ConfigurationIsKept()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        using var identity = AgentIdentity.Create("PC", null);
        // The state folder sits inside root. A 9-second timeout and a 1024-character output limit
        // are stored.
        AgentFiles.Save(AgentFiles.Settings(root, root + "/state", Pairing, identity.AgentId, "PC", new() { ["powershell"] = "pwsh" }, 9, 1024), identity);
        var (settings, loaded) = AgentFiles.Load(root)!.Value;
        Assert.Equal((Pairing, identity.AgentId, "PC", "pwsh"), (settings.Pairing, loaded.AgentId, settings.DeviceName, settings.Interpreters["powershell"]));
        Assert.Equal(identity.ClientPfx, loaded.ClientPfx);
    }

    [Fact]
    public void TextsFollowTheLanguage()
    {
        Assert.Equal("en", Lang.Detect(["/LANG=en"]));
        Lang.Code = "en";
        // The two empty arguments drop the optional appended sentences.
        Assert.Equal("X has been removed.", Lang.F("{0} wurde entfernt.{1}{2}", "X", "", ""));
        Lang.Code = "de";
        Assert.Equal("X wurde entfernt.", Lang.F("{0} wurde entfernt.{1}{2}", "X", "", ""));
    }
}
