/*
 * Records for pairing an agent with a server. PairingCode checks the server address and
 * certificate hash. AgentIdentity owns a client certificate loaded from its PFX bytes.
 * AgentSettings is the settings record that AgentFiles stores.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using SInv.Core;

namespace ALNOLIA.HealthAgent;

public sealed record PairingCode(string ServerUrl, string BridgeCertificateSha256)
{
    public void Validate()
    {
        // Only an absolute https URL and a 64-character hex string pass, the hex length of a
        // SHA-256 hash in either letter case; anything else throws the localized error.
        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out Uri? url) || url.Scheme != Uri.UriSchemeHttps
            || BridgeCertificateSha256 is not { Length: 64 } || !BridgeCertificateSha256.All(char.IsAsciiHexDigit))
            throw new InvalidDataException(Lang.T("Der Code ist ungültig."));
    }
}

public sealed record AgentIdentity(string AgentId, byte[] ClientPfx) : IDisposable
{
    /// <summary>
    /// Loaded once from ClientPfx when the record is built, and released by Dispose.
    /// </summary>
    public X509Certificate2 Certificate { get; } = SelfSigned.LoadForTls(ClientPfx);

    /// <summary>
    /// With no agent id, a new GUID in "N" format is used, which is 32 hex digits without hyphens.
    /// </summary>
    public static AgentIdentity Create(string deviceName, string? agentId) =>
        new(agentId ?? Guid.NewGuid().ToString("N"), SelfSigned.Create(deviceName));

    /// <summary>
    /// The device code carries the client certificate's hash, so the server can match it against
    /// the certificate this agent presents.
    /// </summary>
    public string DeviceCodeText(string deviceName, IEnumerable<string> interpreters) =>
        Codes.Encode(new { agentId = AgentId, deviceName, certificateSha256 = Codes.Sha256(Certificate), interpreters }, "dkgha-geraet:");

    public void Dispose() => Certificate.Dispose();
}

public sealed record AgentSettings(string DataRoot, string StateDirectory, PairingCode Pairing, string AgentId, string DeviceName,
    Dictionary<string, string> Interpreters, int MaxTimeoutSeconds, int MaxOutputCharacters);
