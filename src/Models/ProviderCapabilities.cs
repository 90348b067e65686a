namespace JetTrack.Models;

/// <summary>
/// What a simulator provider says it can read.
/// </summary>
public sealed class ProviderCapabilities
{
    public string ProviderName { get; set; } = "";
    public string ProviderVersion { get; set; } = "";
    public string SimulatorName { get; set; } = "";
    public Dictionary<string, string> Capabilities { get; set; } = [];
}
