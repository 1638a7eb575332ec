// Stand-in for the agent host's SDK: the identifiers. Each compares by value and is stored as its text.
using System.Text;

namespace Torritix.GalveVex.Sdk.Common.Identifiers;

public abstract record GuidIdentifier<T> where T : GuidIdentifier<T>, new()
{
    protected GuidIdentifier() { }

    protected GuidIdentifier(string value) => Value = Guid.Parse(value);

    public Guid Value { get; init; }

    public static T New() => new() { Value = Guid.NewGuid() };

    public sealed override string ToString() => Value.ToString("B");
}

public sealed record DatatypeId : GuidIdentifier<DatatypeId>
{
    public DatatypeId() { }
    public DatatypeId(string value) : base(value) { }
    public static implicit operator DatatypeId(string value) => new(value);
}

public sealed record ClientAppId : GuidIdentifier<ClientAppId>
{
    public ClientAppId() { }
    public ClientAppId(string value) : base(value) { }
    public static implicit operator ClientAppId(string value) => new(value);
}

public sealed record ProfileId : GuidIdentifier<ProfileId>
{
    public ProfileId() { }
    public ProfileId(string value) : base(value) { }
}

public sealed record CollectionRequestId : GuidIdentifier<CollectionRequestId>
{
    public CollectionRequestId() { }
    public CollectionRequestId(string value) : base(value) { }
    public static implicit operator CollectionRequestId(ReadOnlyMemory<byte> value) => new(Encoding.UTF8.GetString(value.Span));
}

public sealed record CollectionId : GuidIdentifier<CollectionId>
{
    public CollectionId() { }
    public CollectionId(string value) : base(value) { }
}

public sealed record PluginId : GuidIdentifier<PluginId>;

public sealed record DatatypeSubscriptionId : GuidIdentifier<DatatypeSubscriptionId>;

/// <summary>An item of a datatype; the empty text is the reserved <see cref="All"/>.</summary>
public sealed record ItemId(string Value)
{
    public static readonly ItemId All = new(string.Empty);

    public bool IsAll => Value.Length == 0;

    public bool IsSpecific => !IsAll;

    public DatatypeId? DatatypeId { get; init; }

    public static implicit operator ItemId(string value) => new(value);

    public override string ToString() => Value;
}
