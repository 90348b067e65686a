using JetTrack.Models;
using System.Threading;

namespace JetTrack.Providers;

/// <summary>
/// Implementations raise SnapshotReceived with the data, while RequestSnapshotAsync only asks for
/// it.
/// </summary>
public interface ISimDataProvider : IDisposable
{
    string Name { get; }
    bool IsConnected { get; }

    Task ConnectAsync(CancellationToken ct);

    /// <summary>
    /// Request one fresh data snapshot from the simulator.
    /// </summary>
    Task RequestSnapshotAsync(CancellationToken ct);

    /// <summary>
    /// Capabilities are fetched asynchronously, so they can depend on the live connection.
    /// </summary>
    Task<ProviderCapabilities> GetCapabilitiesAsync(CancellationToken ct);

    event EventHandler<SimSnapshot> SnapshotReceived;

    /// <summary>
    /// Fires when a provider-specific status or diagnostic message is available.
    /// </summary>
    event EventHandler<string> ProviderMessage;
}
