using System;
using System.Collections.Generic;

/// <summary>
/// A snapshot of the gateway, read off the window's thread by GatherState (or made up by
/// LoadDemo), which the pages and the status pill paint from.
/// </summary>
internal sealed class GatewayState
{
    public bool Installed, Active, ServiceInstalled, ServiceRunning, TaskScheduled, GartavoPresent;
    public string Gateway = "", CertName = "", CertThumbprint = "", Error = "";
    public DateTime? CertExpires;
    public int Files;
    public List<string> Targets = new List<string>(), Addresses = new List<string>();

    public bool CertExpired { get { return CertExpires.HasValue && CertExpires.Value <= DateTime.Now; } }

    // Thirty days, the same warning time the daily maintenance gives the signing key.
    public bool CertExpiresSoon { get { return CertExpires.HasValue && CertExpires.Value <= DateTime.Now.AddDays(30); } }

    public bool Ready { get { return Error.Length == 0 && Installed && Active && ServiceRunning && !CertExpiresSoon; } }

    /// <summary>Everything the pages show, in one string, so two snapshots compare by value.</summary>
    public string Signature()
    {
        return string.Join("|", Installed, Active, ServiceInstalled, ServiceRunning, TaskScheduled, GartavoPresent,
            Gateway, CertName, CertThumbprint, Error, CertExpires.HasValue ? CertExpires.Value.ToString("o") : "", Files,
            string.Join(",", Targets), string.Join(",", Addresses));
    }
}
