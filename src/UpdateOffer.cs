/*
 * Plain data holder for an offered update; VersionText throws unless Version has four components.
 */
using System;

internal sealed class UpdateOffer
{
    public Version Version;
    public string File;
    public string Sha256;
    public long Size;
    public string VersionText { get { return Version.ToString(4); } }
}
