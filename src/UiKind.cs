/// <summary>
/// Four styles a UI element can take, from primary through solid danger.
/// </summary>
internal enum UiKind
{
    Primary = 0,
    Secondary = 1,
    Danger = 2,
    DangerSolid = 3,
}
