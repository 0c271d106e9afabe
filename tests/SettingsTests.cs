/*
 * Checks how the Settings page is filled and what it hands on. Saved settings must appear in the
 * page's fields at start. Load installed settings followed by a typed backend must give a backend
 * list led by that computer and then the policy's targets. Sys.ToJson and Sys.ReadJson must keep
 * an awkward string value intact.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsFillTheSettingsPageAtStart()
    {
        using (new Placed(GatewaySettings.SettingsPath, "{\"GatewayFqdn\":\"rdg01.example.com\",\"Backend\":\"pc01\",\"AuthorizedUser\":\"RDG01\\\\admin\",\"CertificateThumbprint\":\"0123456789ABCDEF0123456789ABCDEF01234567\",\"RestrictClientIP\":false}"))
        using (Window w = new Window().Open())
        {
            w.Nav("Settings").PerformClick();
            Assert.Equal("rdg01.example.com", w.Field("Gateway address").Text);
            Assert.Equal("pc01", w.Field("Backend computer").Text);
            Assert.Equal("RDG01\\admin", w.Field("Gateway user").Text);
        }
    }

    [Fact]
    public void TheSettingsPageHandsOnEveryComputerOfThePolicy()
    {
        using (new Placed(Sys.ConfigPath, "{\"version\":2,\"gateway\":\"rdg01.example.com\",\"users\":[\"RDG01\\\\admin\"],\"targets\":[\"pc01\",\"pc02\",\"pc03\"],\"restrictClientIP\":false,\"permanentProfiles\":{},\"keys\":{}}"))
        using (Window w = new Window().Open())
        {
            w.Nav("Settings").PerformClick();
            w.Button("Load installed settings").PerformClick();
            w.Field("Backend computer").Text = "pc09";
            // What Install, Activate and Reset take from the page. (Inspect, which shows it, stops
            // at schtasks under Mono once a policy exists.)
            var settings = (GatewaySettings)typeof(GatewayManager).GetMethod("Settings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w.Form, new object[] { false });
            Assert.Equal(new[] { "pc09", "pc01", "pc02", "pc03" }, settings.Backends);
        }
    }

    [Fact]
    public void TheJsonFileReadsBackAQuoteAfterAnEscapedBackslash()
    {
        string path = Path.GetTempFileName();
        try
        {
            // The value holds a backslash followed by a quote, then a comma and a colon, so its
            // JSON form has an escaped backslash right before an escaped quote, and its text also
            // looks like further list items and a key.
            File.WriteAllText(path, Sys.ToJson(new Dictionary<string, object> { { "targets", new[] { "pc\\\"a, b: c" } } }));
            Assert.Equal(new[] { "pc\\\"a, b: c" }, Sys.List(Sys.ReadJson(path), "targets"));
        }
        finally { File.Delete(path); }
    }
}
