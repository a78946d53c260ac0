/*
 * Keeps agent settings and identity in a data folder: settings as indented web-style JSON in
 * settings.json, the PFX bytes in agent.pfx; Load rebuilds both, or gives null when settings.json
 * is absent.
 */
using System.IO;
using System.Text.Json;

namespace ALNOLIA.HealthAgent.Service;

public static class AgentFiles
{
    public static AgentSettings Settings(string dataRoot, string stateDirectory, PairingCode pairing, string agentId, string deviceName,
        Dictionary<string, string> interpreters, int maxTimeoutSeconds, int maxOutputCharacters) =>
        new(dataRoot, stateDirectory, pairing, agentId, deviceName, interpreters, maxTimeoutSeconds, maxOutputCharacters);

    public static void Save(AgentSettings settings, AgentIdentity identity)
    {
        // Both folders are created before writing; an existing folder is left as is.
        Directory.CreateDirectory(settings.DataRoot);
        Directory.CreateDirectory(settings.StateDirectory);
        File.WriteAllText(Path.Combine(settings.DataRoot, "settings.json"), JsonSerializer.Serialize(settings, new JsonSerializerOptions(JsonSerializerOptions.Web) { WriteIndented = true }));
        File.WriteAllBytes(Path.Combine(settings.DataRoot, "agent.pfx"), identity.ClientPfx);
    }

    public static (AgentSettings Settings, AgentIdentity Identity)? Load(string dataRoot)
    {
        string file = Path.Combine(dataRoot, "settings.json");
        if (!File.Exists(file)) return null;
        AgentSettings settings = JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(file), JsonSerializerOptions.Web)!;
        // The identity gets its AgentId from settings and reloads its certificate from agent.pfx;
        // a missing agent.pfx makes ReadAllBytes throw.
        return (settings, new(settings.AgentId, File.ReadAllBytes(Path.Combine(dataRoot, "agent.pfx"))));
    }
}
