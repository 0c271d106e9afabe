using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// The whole configuration, in one JSON file.
internal sealed class GatewaySettings {
    public static readonly string[] RedirectionNames = new[] {
        "clipboard", "drives", "printers", "smartcards", "ports", "pnp", "webAuthn", "audioPlayback", "audioCapture" };

    // The policy's redirection defaults: only clipboard and audio playback ride along.
    public static Dictionary<string, bool> DefaultRedirections() {
        Dictionary<string, bool> defaults = new Dictionary<string, bool>();
        // Only clipboard and audioPlayback default to true; every other redirection defaults to
        // false.
        foreach (string k in RedirectionNames) defaults[k] = (k == "clipboard" || k == "audioPlayback");
        return defaults;
    }

    public static string SettingsPath { get { return Path.Combine(Sys.StateRoot, "gateway-settings.json"); } }

    public string GatewayFqdn = "", Backend = "", AuthorizedUser = "", CertificateThumbprint = "";
    public List<string> Backends = new List<string>();
    public bool RestrictClientIP = true;
    public List<string> ClientIPs = new List<string>();
    public Dictionary<string, bool> Redirections = DefaultRedirections();

    public void Normalize() {
        // Blank entries are dropped, entries trimmed and duplicates removed ignoring case, keeping
        // the first spelling.
        Backends = (Backends ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With no backend, the first listed target is used, otherwise this machine's name.
        if (string.IsNullOrWhiteSpace(Backend)) Backend = Backends.Count > 0 ? Backends[0] : Environment.MachineName;
        // The chosen backend is always in the list, inserted at the front if missing.
        if (!Backends.Contains(Backend.Trim(), StringComparer.OrdinalIgnoreCase)) Backends.Insert(0, Backend.Trim());
        if (string.IsNullOrWhiteSpace(AuthorizedUser)) AuthorizedUser = Sys.CurrentUser();
        GatewayFqdn = GatewayFqdn.Trim(); Backend = Backend.Trim(); AuthorizedUser = AuthorizedUser.Trim();
        // Spaces are removed because thumbprints are often copied with grouping spaces.
        CertificateThumbprint = (CertificateThumbprint ?? "").Replace(" ", "").Trim();
        // This check comes before the pattern check so a wildcard gets its own, clearer message.
        if (GatewayFqdn.Contains("*")) throw new GatewayException("Replace the * in the gateway address with the real name, for example rdg01.");
        if (!Regex.IsMatch(GatewayFqdn, "^[a-zA-Z0-9.-]{1,180}$")) throw new GatewayException("Enter the gateway address people connect to, for example rdg01.example.com.");
        foreach (string b in Backends) if (!Regex.IsMatch(b, "^[a-zA-Z0-9.-]{1,180}$")) throw new GatewayException("\"" + b + "\" is not a valid computer name.");
        if (!Regex.IsMatch(AuthorizedUser, "^[a-zA-Z0-9._-]{1,180}\\\\[a-zA-Z0-9._-]{1,180}$"))
            throw new GatewayException("Gateway user must be DOMAIN\\user or COMPUTER\\user.");
        // Switching the restriction off clears the list, so stale addresses are not saved.
        ClientIPs = RestrictClientIP ? ClientIPs.Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(Sys.NormalizeIp).Distinct().ToList() : new List<string>();
        if (RestrictClientIP && ClientIPs.Count == 0)
            throw new GatewayException("IP restriction is on: enter one or more allowed client IP addresses.");
        // A file lacking some redirection keys gets the defaults for them; unknown keys are left
        // in place.
        foreach (string k in RedirectionNames) if (!Redirections.ContainsKey(k)) Redirections[k] = DefaultRedirections()[k];
    }

    public void RequireCertificate() {
        // A thumbprint is 40 hex digits, the SHA-1 hash length.
        if (!Regex.IsMatch(CertificateThumbprint, "^[0-9a-fA-F]{40}$"))
            throw new GatewayException("Choose an installed TLS certificate.");
    }

    public Dictionary<string, object> ToDictionary() {
        return new Dictionary<string, object> {
            { "GatewayFqdn", GatewayFqdn }, { "Backend", Backend }, { "Backends", Backends.ToArray() },
            { "AuthorizedUser", AuthorizedUser }, { "CertificateThumbprint", CertificateThumbprint },
            { "RestrictClientIP", RestrictClientIP }, { "ClientIPs", ClientIPs.ToArray() },
            { "Redirections", Redirections.ToDictionary(p => p.Key, p => (object)p.Value) } };
    }
    public static GatewaySettings FromDictionary(Dictionary<string, object> d) {
        GatewaySettings s = new GatewaySettings {
            GatewayFqdn = Sys.Str(d, "GatewayFqdn"), Backend = Sys.Str(d, "Backend"),
            AuthorizedUser = Sys.Str(d, "AuthorizedUser"), CertificateThumbprint = Sys.Str(d, "CertificateThumbprint"),
            RestrictClientIP = Sys.Bool(d, "RestrictClientIP", true) };
        s.Backends = Sys.List(d, "Backends");
        s.ClientIPs = Sys.List(d, "ClientIPs");
        // An older single "ClientIP" string, separated by commas, semicolons or spaces, is read
        // only when the list is empty.
        if (s.ClientIPs.Count == 0 && Sys.Str(d, "ClientIP") != "")
            s.ClientIPs = Sys.Str(d, "ClientIP").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        // The lowercase key is accepted as a fallback when the PascalCase one is absent or empty.
        Dictionary<string, object> r = Sys.Obj(d, "Redirections"); if (r.Count == 0) r = Sys.Obj(d, "redirections");
        // Non-boolean values are ignored and the default is kept.
        foreach (string k in RedirectionNames) if (r.ContainsKey(k) && r[k] is bool) s.Redirections[k] = (bool)r[k];
        return s;
    }
    public static GatewaySettings FromPolicy(Dictionary<string, object> p) {
        GatewaySettings s = new GatewaySettings { GatewayFqdn = Sys.Str(p, "gateway"),
            RestrictClientIP = Sys.Bool(p, "restrictClientIP", true) };
        List<string> targets = Sys.List(p, "targets"), users = Sys.List(p, "users");
        // The first target becomes the backend; Normalize later trims and dedupes the list.
        s.Backend = targets.Count > 0 ? targets[0] : ""; s.Backends = targets;
        s.AuthorizedUser = users.Count > 0 ? users[0] : "";
        s.ClientIPs = Sys.List(p, "clients");
        Dictionary<string, object> r = Sys.Obj(p, "redirections");
        foreach (string k in RedirectionNames) if (r.ContainsKey(k) && r[k] is bool) s.Redirections[k] = (bool)r[k];
        return s;
    }
    public void Save() {
        // The folder is protected before the file is written, so the file is created inside it.
        Sys.ProtectFolder(Sys.StateRoot);
        // UTF8Encoding(false) writes no byte order mark.
        File.WriteAllText(SettingsPath, Sys.ToJson(ToDictionary()), new UTF8Encoding(false));
    }
    /// <summary>
    /// Returns null when no file exists; callers must handle that. The loaded settings are not
    /// normalized here.
    /// </summary>
    public static GatewaySettings Load() { return File.Exists(SettingsPath) ? FromDictionary(Sys.ReadJson(SettingsPath)) : null; }
}
