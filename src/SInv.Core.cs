/*
 * Shared helpers. Lang chooses German or English and maps German texts to English through a table
 * of paired lines. Codes turns an object into prefixed Base64Url JSON text and back, and hashes
 * certificates. SelfSigned makes RSA self-signed certificates as PFX bytes and loads them. German
 * texts are the keys, so any text missing from the table is shown in German, even in English mode.
 */
using System.Buffers.Text;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace SInv.Core;

public static class Lang
{
    /// <summary>
    /// Process-wide and settable by anyone; every value other than "en" yields the German text.
    /// </summary>
    public static string Code { get; set; } = "de";

    /// <summary>
    /// Arguments are lowercased, so "/LANG=en" becomes "/lang=en" and slicing from index 6 gives
    /// "en". Without such an argument, a German UI culture gives "de" and any other culture gives
    /// "en". Lang.Code is not changed here.
    /// </summary>
    public static string Detect(string[] args) =>
        args.Select(a => a.ToLowerInvariant()).FirstOrDefault(a => a is "/lang=de" or "/lang=en")?[6..]
        ?? (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en");

    /// <summary>
    /// A text is translated only in English mode and only when the table holds it, so a German
    /// string with a single changed character is shown untranslated.
    /// </summary>
    public static string T(string text) => Code == "en" && English.TryGetValue(text, out string? en) ? en : text;

    /// <summary>
    /// The format is translated before it is filled, so each English entry must use the same
    /// placeholders as its German key. For example, "{0} wurde entfernt.{1}{2}" with "X", "", ""
    /// gives "X has been removed." in English.
    /// </summary>
    public static string F(string format, params object?[] args) => string.Format(T(format), args);

    /// <summary>Each German text, then its English; \n is a line break.</summary>
    static readonly Dictionary<string, string> English = """
Das Setup des IT SB Health Agent ist bereits geöffnet.
The IT SB Health Agent setup is already open.
Bitte /code=<Kopplungscode> angeben.
Please give /code=<pairing code>.
{0} von diesem Computer entfernen?\n\nDer Dienst wird beendet; ein laufender Auftrag wird abgebrochen.
Remove {0} from this computer?\n\nThe service is stopped; a running job is cancelled.
Konfiguration, Schlüssel und Auftragsjournal behalten?\n\nJa = behalten (eine spätere Installation ist dann ohne neues Koppeln möglich)\nNein = ebenfalls löschen (das Gerät muss in der App entfernt und bei Bedarf neu gekoppelt werden)\n\nOrdner: {0}
Keep configuration, key and job journal?\n\nYes = keep (a later installation needs no new pairing)\nNo = delete too (remove the device in the app and pair it again if needed)\n\nFolder: {0}
{0} wurde entfernt.{1}{2}
{0} has been removed.{1}{2}
\nKonfiguration, Schlüssel und Auftragsjournal sind erhalten geblieben.
\nConfiguration, key and job journal were kept.
\nEinige Dateien werden beim nächsten Windows-Neustart entfernt.
\nSome files are removed at the next Windows restart.
Bitte den Kopplungscode aus der App einfügen.
Please paste the pairing code from the app.
Bitte einen Gerätenamen mit höchstens 120 Zeichen angeben.
Please give a device name of at most 120 characters.
Bitte die vorhandene powershell.exe bzw. pwsh.exe wählen.
Please choose the installed powershell.exe or pwsh.exe.
Ungültige Ausführungsgrenzen.
Invalid execution limits.
Verbunden: Die App kennt dieses Gerät, die Verbindung ist verschlüsselt und beidseitig geprüft.
Connected: the app knows this device, the connection is encrypted and checked both ways.
Die App ist erreichbar, kennt dieses Gerät aber noch nicht – Gerätecode in der App hinzufügen.
The app is reachable but does not know this device yet – add the device code in the app.
Die App antwortet mit HTTP {0}.
The app answers with HTTP {0}.
Die Gegenstelle hat ein anderes Zertifikat als im Kopplungscode ({0} …) – falsche Adresse oder veralteter Kopplungscode.
The server has another certificate than the pairing code ({0} …) – wrong address or outdated pairing code.
Die App ist erreichbar, kennt dieses Gerät aber noch nicht – Gerätecode in der App unter „Gerät hinzufügen“ einfügen.
The app is reachable but does not know this device yet – paste the device code in the app under “Add device”.
Die App ist nicht erreichbar ({0}). Läuft die App mit eingeschaltetem Health Agent, und ist der Port in der Firewall offen?
The app is not reachable ({0}). Is the app running with the Health Agent on, and is the port open in the firewall?
Keine Antwort von der App (Zeitüberschreitung). Adresse, Port und Firewall prüfen.
No answer from the app (timeout). Check address, port and firewall.
Der Code ist ungültig.
The code is invalid.
Prüfen …
Checking …
Anhalten …
Stopping …
Kopieren …
Copying …
Speichern …
Saving …
Einrichten …
Setting up …
Registrieren …
Registering …
Starten …
Starting …
Kopplungscode
Pairing code
Gerätename
Device name
Installieren
Install
Gerätecode
Device code
Verbindung testen
Test connection
""".ReplaceLineEndings("\n").Split('\n').Select(line => line.Replace(@"\n", "\n")).Chunk(2).ToDictionary(pair => pair[0], pair => pair[1]);
}

public static class Codes
{
    /// <summary>
    /// Serializes with web defaults, which give camelCase names, then appends URL-safe Base64 of
    /// the JSON bytes after the prefix.
    /// </summary>
    public static string Encode(object value, string prefix) =>
        prefix + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value, JsonSerializerOptions.Web));

    public static T Decode<T>(string text, string prefix)
    {
        // Trimming accepts pasted codes with surrounding whitespace, and the prefix is matched
        // regardless of case, so "DKGHA-kopplung:" also passes.
        text = text.Trim();
        try
        {
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return JsonSerializer.Deserialize<T>(Base64Url.DecodeFromChars(text.AsSpan(prefix.Length)), JsonSerializerOptions.Web)!;
        }
        catch (Exception e) when (e is FormatException or JsonException) { }
        // Reached on a wrong prefix, bad Base64 or bad JSON; exceptions of other types are not
        // caught and propagate.
        throw new InvalidDataException(Lang.T("Der Code ist ungültig."));
    }

    /// <summary>
    /// Gives the SHA-256 hash as uppercase hex, 64 characters, which is the form used in pairing
    /// and device codes.
    /// </summary>
    public static string Sha256(X509Certificate2 cert) => cert.GetCertHashString(HashAlgorithmName.SHA256);

    /// <summary>
    /// Takes the first 12 characters for display; a string shorter than 12 throws.
    /// </summary>
    public static string Short(string hash) => hash[..12];
}

public static class SelfSigned
{
    /// <summary>
    /// Builds a 2048-bit RSA key and a CN=subject certificate valid from one day ago for ten years.
    /// It is backdated so a clock running somewhat behind still accepts it. The result is exported
    /// as PFX with its private key and no password.
    /// </summary>
    public static byte[] Create(string subject)
    {
        using RSA key = RSA.Create(2048);
        X500DistinguishedNameBuilder name = new();
        name.AddCommonName(subject);
        using X509Certificate2 cert = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        return cert.Export(X509ContentType.Pfx);
    }

    /// <summary>
    /// A null password matches the unprotected export of Create.
    /// </summary>
    public static X509Certificate2 LoadForTls(byte[] pfx) => X509CertificateLoader.LoadPkcs12(pfx, null);
}
