/*
 * Defines the records and classes that pass around a card connection: health results, restart
 * outcomes, observable point values, progress reports and a saved setup profile. ProfileFile
 * writes a SetupProfile to disk as indented JSON and reads it back. DisconnectedCardConnection
 * implements ICardConnection with IsConnected fixed at false. Each of its card operations throws
 * InvalidOperationException, and its disposal completes at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BacsetEasy;

public sealed record ConnectionHealth(
    int SuccessfulReads,
    int Attempts,
    double AverageMilliseconds,
    string Summary);

public sealed record RestartAttempt(bool Accepted, string Error);

/// <summary>
/// Every property setter goes through Set, so PropertyChanged fires only on a real change.
/// Assigning the same Name twice raises the event once.
/// </summary>
public sealed class BacnetPointValue : INotifyPropertyChanged
{
    private string objectType = "";
    private uint instance;
    private string name = "";
    /// <summary>
    /// A point created without setting Property carries the string "present-value".
    /// </summary>
    private string property = "present-value";
    private string value = "";

    public string ObjectType
    {
        get => objectType;
        set => Set(ref objectType, value);
    }

    public uint Instance
    {
        get => instance;
        set => Set(ref instance, value);
    }

    public string Name
    {
        get => name;
        set => Set(ref name, value);
    }

    public string Property
    {
        get => property;
        set => Set(ref property, value);
    }

    public string Value
    {
        get => value;
        // The "this." is required because the setter's implicit value parameter hides the field of
        // the same name.
        set => Set(ref this.value, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Equality uses EqualityComparer&lt;T&gt;.Default, so strings compare by ordinal content.
    /// CallerMemberName fills propertyName from the calling setter, for example "Instance".
    /// </summary>
    private void Set<T>(ref T field, T newValue, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, newValue))
        {
            return;
        }

        // The field is assigned before the event is raised, so handlers that read the property see
        // the new value.
        field = newValue;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public sealed record BacnetPointProgress(
    BacnetPointValue Point,
    int Done,
    int Total);

public sealed record SetupProfile(
    string ConnectionType,
    string LocalIp,
    string ComPort,
    int DiscoveryBaud,
    short LocalMac,
    string RouterIp,
    CardSettings Settings);

public static class ProfileFile
{
    /// <summary>
    /// These options are used only by Save. Load deserializes with default options, and property
    /// names still match because no naming policy is set in either direction.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static void Save(string path, SetupProfile profile) =>
        File.WriteAllText(path, JsonSerializer.Serialize(profile, Options));

    /// <summary>
    /// Deserialize returns null only for a JSON null literal, which becomes a FormatException here.
    /// Malformed JSON throws JsonException from Deserialize instead.
    /// </summary>
    public static SetupProfile Load(string path) =>
        JsonSerializer.Deserialize<SetupProfile>(File.ReadAllText(path))
        ?? throw new FormatException("The profile file is empty or invalid.");
}

public sealed class DisconnectedCardConnection : ICardConnection, IAsyncDisposable
{
    public bool IsConnected => false;

    /// <summary>
    /// Discovery fails with its own message, asking for a live connection type, while the other
    /// operations ask the caller to connect to a card.
    /// </summary>
    public Task<IReadOnlyList<DeviceInfo>> DiscoverAsync(CancellationToken token)
    {
        throw new InvalidOperationException("Choose a live connection type first.");
    }

    /// <summary>
    /// These members are not async, so the exception is thrown at the call itself rather than
    /// stored in a faulted Task. A caller that keeps the task without awaiting it still sees the
    /// throw immediately.
    /// </summary>
    public Task ConnectAsync(DeviceInfo device, CancellationToken token) => throw NotConnected();

    public Task ApplySettingsAsync(CardSettings settings, CancellationToken token) =>
        throw NotConnected();

    public Task<RestartAttempt> ApplySettingsAndRestartAsync(
        CardSettings settings,
        string password,
        CancellationToken token) => throw NotConnected();

    public Task RestartDeviceAsync(string password, CancellationToken token) =>
        throw NotConnected();

    public Task UploadAsync(
        IEnumerable<IndexRow> source,
        IProgress<(int Done, int Total, string Message)> progress,
        CancellationToken token) => throw NotConnected();

    public Task BackupAsync(
        IEnumerable<IndexRow> source,
        string path,
        IProgress<(int Done, int Total, string Message)> progress,
        CancellationToken token) => throw NotConnected();

    public Task ReviewNamesAsync(
        IEnumerable<IndexRow> source,
        IProgress<(int Done, int Total, string Message)> progress,
        CancellationToken token) => throw NotConnected();

    public Task ReadIndexMetadataAsync(
        IEnumerable<IndexRow> source,
        IProgress<(int Done, int Total, string Message)> progress,
        CancellationToken token) => throw NotConnected();

    public Task<IReadOnlyList<IndexRow>> ReadIndexesAsync(
        IProgress<(int Done, int Total, string Message)> progress,
        CancellationToken token) => throw NotConnected();

    public Task<CardSettings> ReadSettingsAsync(CancellationToken token) => throw NotConnected();

    public Task<bool> DeviceInstanceExistsAsync(uint instance, CancellationToken token) =>
        throw NotConnected();

    public Task<ConnectionHealth> TestHealthAsync(CancellationToken token) =>
        throw NotConnected();

    public Task<string> ReadPropertyAsync(
        string objectType,
        uint objectInstance,
        string property,
        CancellationToken token) => throw NotConnected();

    public Task<string> WritePropertyAsync(
        string objectType,
        uint objectInstance,
        string property,
        string valueType,
        string value,
        CancellationToken token) => throw NotConnected();

    public Task<IReadOnlyList<BacnetPointValue>> DiscoverPointsAsync(
        IProgress<BacnetPointProgress> progress,
        CancellationToken token) => throw NotConnected();

    public Task<IReadOnlyList<BacnetPointValue>> ReadPointRangeAsync(
        string objectType,
        uint firstInstance,
        uint lastInstance,
        IProgress<BacnetPointProgress> progress,
        CancellationToken token) => throw NotConnected();

    /// <summary>
    /// A new exception object is built for each call, and every one carries the same message.
    /// </summary>
    private static InvalidOperationException NotConnected() =>
        new("Connect to a CAREL card first.");

    /// <summary>
    /// Nothing is held open, so disposal returns an already completed ValueTask.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
