namespace JetTrack;

/// <summary>
/// What the login window learned from the site; the main window starts from it.
/// </summary>
public sealed class JetTrackLoginContext
{
    public string SessionKey { get; set; } = "";
    public int PilotId { get; set; }
    public string PilotCode { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
}
