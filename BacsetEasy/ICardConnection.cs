/*
 * Declares the asynchronous contract for working with a device card: finding devices, connecting
 * to one, reading and writing its settings, index rows and properties, restarting it and checking
 * connection health. Every operation takes a cancellation token. The batch operations report
 * progress as a done count, a total and a message. IsConnected exposes connection state, but the
 * interface itself enforces no call order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BacsetEasy;

/// <summary>
/// Extends IAsyncDisposable, so holders release it with await using or DisposeAsync.
/// </summary>
public interface ICardConnection : IAsyncDisposable
{
    bool IsConnected { get; }
    Task<IReadOnlyList<DeviceInfo>> DiscoverAsync(CancellationToken cancellationToken);
    Task ConnectAsync(DeviceInfo device, CancellationToken cancellationToken);
    Task ApplySettingsAsync(CardSettings settings, CancellationToken cancellationToken);
    /// <summary>
    /// Applies the settings and restarts in one call; the password may be null, and the outcome
    /// comes back as a RestartAttempt value.
    /// </summary>
    Task<RestartAttempt> ApplySettingsAndRestartAsync(CardSettings settings, string? password,
        CancellationToken cancellationToken);
    Task RestartDeviceAsync(string? password, CancellationToken cancellationToken);
    Task UploadAsync(IEnumerable<IndexRow> rows, IProgress<(int Done, int Total, string Message)> progress,
        CancellationToken cancellationToken);
    Task BackupAsync(IEnumerable<IndexRow> rows, string path,
        IProgress<(int Done, int Total, string Message)> progress, CancellationToken cancellationToken);
    Task ReviewNamesAsync(IEnumerable<IndexRow> rows,
        IProgress<(int Done, int Total, string Message)> progress, CancellationToken cancellationToken);
    Task ReadIndexMetadataAsync(IEnumerable<IndexRow> rows,
        IProgress<(int Done, int Total, string Message)> progress, CancellationToken cancellationToken);
    Task<IReadOnlyList<IndexRow>> ReadIndexesAsync(
        IProgress<(int Done, int Total, string Message)> progress, CancellationToken cancellationToken);
    Task<CardSettings> ReadSettingsAsync(CancellationToken cancellationToken);
    Task<bool> DeviceInstanceExistsAsync(uint instance, CancellationToken cancellationToken);
    Task<ConnectionHealth> TestHealthAsync(CancellationToken cancellationToken);
    Task<string> ReadPropertyAsync(string objectType, uint objectInstance, string property,
        CancellationToken cancellationToken);
    /// <summary>
    /// The object type, property, value type and value all travel as strings, and the result is
    /// also a string.
    /// </summary>
    Task<string> WritePropertyAsync(string objectType, uint objectInstance, string property,
        string valueType, string value, CancellationToken cancellationToken);
    Task<IReadOnlyList<BacnetPointValue>> DiscoverPointsAsync(IProgress<BacnetPointProgress> progress, CancellationToken cancellationToken);
    Task<IReadOnlyList<BacnetPointValue>> ReadPointRangeAsync(string objectType, uint firstInstance, uint lastInstance, IProgress<BacnetPointProgress> progress, CancellationToken cancellationToken);
}
