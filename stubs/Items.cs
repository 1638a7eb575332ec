// Stand-in for the agent host's SDK: collection requests, collected items and the states the data manager keeps.
namespace Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;

public enum CollectionReason { StartIn, FromRequest }

public enum CollectionCompleteness { Final, Partial }

public enum CollectionResult { Success, Partial }

public enum SmiAction { None, Ignore, BanIt }

public enum DatatypeState { Off, On }

public enum ProfileState { Inactive, Active }

public enum InitializationState { Uninitialized, Initialized, Failed }

public sealed class InitializationStateEventArgs(InitializationState currentState) : EventArgs
{
    public InitializationState CurrentState { get; } = currentState;
}

/// <summary>A client's request to collect a datatype (an item of it, or all) every interval for a duration.</summary>
public sealed class CollectionRequestData
{
    public ClientAppId ClientAppId { get; init; } = null!;
    public DatatypeId DatatypeId { get; init; } = null!;
    public ItemId ItemId { get; init; } = ItemId.All;
    public CollectionRequestId RequestId { get; init; } = null!;
    public DateTimeOffset Received { get; init; }
    public TimeSpan Interval { get; init; }
    public TimeSpan Duration { get; init; }
    public CollectionReason Reason { get; init; }
    public DateTimeOffset Expires => Received + Duration;

    public static CollectionRequestData Create(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CollectionRequestId requestId,
        DateTimeOffset received, TimeSpan interval, TimeSpan duration, CollectionReason reason) => new()
    {
        ClientAppId = clientAppId,
        DatatypeId = datatypeId,
        ItemId = itemId,
        RequestId = requestId,
        Received = received,
        Interval = interval,
        Duration = duration,
        Reason = reason
    };
}

public interface IDatatypeItem
{
    ItemId ItemId { get; }
    long ItemVersion { get; }
}

public interface ICollectionDatatypeItem : IDatatypeItem
{
    ItemId Id => ItemId;
    DateTimeOffset On => Timestamp;
    DateTimeOffset Timestamp { get; }
    byte[]? SerializedBlob { get; }
    TimeSpan? Interval { get; }
    CollectionId CollectionId { get; }
    Guid PluginId { get; }
    Version PluginVersion { get; }
    List<CollectionResult>? CompletenessStatus { get; set; }
}

public sealed class CollectionDatatypeItem : ICollectionDatatypeItem
{
    public ItemId ItemId { get; init; } = ItemId.All;
    public long ItemVersion { get; init; }
    public DateTimeOffset Timestamp { get; init; }
    public byte[]? SerializedBlob { get; init; }
    public TimeSpan? Interval { get; init; }
    public CollectionId CollectionId { get; init; } = null!;
    public Guid PluginId { get; init; }
    public Version PluginVersion { get; init; } = null!;
    public List<CollectionResult>? CompletenessStatus { get; set; }
}

/// <summary>A collected item and the client apps that requested it.</summary>
public sealed record ItemAndAppIds<T>(T Item, IEnumerable<ClientAppId> ClientAppIds);

/// <summary>Reads a stored blob back into an item; both versions keep the blob as it is.</summary>
public sealed class CollectionDatatypeSerializer
{
    public sealed class CollectionDatatypeV1Serializer;

    public sealed class CollectionDatatypeV2Serializer;

    public static CollectionDatatypeSerializer Serializer(CollectionDatatypeV1Serializer v1, CollectionDatatypeV2Serializer v2) => new();

    public ICollectionDatatypeItem Deserialize(DatatypeId datatypeId, long version, Stream stream, CollectionCompleteness completeness)
    {
        using var blob = new MemoryStream();
        stream.CopyTo(blob);
        return new CollectionDatatypeItem { SerializedBlob = blob.ToArray() };
    }
}
