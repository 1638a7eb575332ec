/*
 * Exercises the data manager's result store through a TestHost. It saves collected items together
 * with the client apps that requested them, streams them to public and private subscribers, and
 * reads them back by datatype, item, time window and client. Each test starts its own host, so no
 * store is shared between tests. SaveSampleAsync builds one five-item sample around T0, with
 * timestamps just inside and just outside a one-hour window. Timestamps carry a +05:30 offset, so
 * the tests can check both the UTC value stored and the offset given back.
 */
using Torritix.GalveVex.Sdk.Exceptions.DataManager;

namespace InstrumentationDataManager.Tests;

public class ItemTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly TimeSpan Offset = TimeSpan.FromHours(5.5);
    /// <summary>
    /// 09:00 at +05:30 is 03:30 UTC, the value the save test expects in the Timestamp column.
    /// </summary>
    private static readonly DateTimeOffset T0 = new DateTimeOffset(2026, 12, 1, 9, 0, 0, Offset);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Keeps only the first value pushed to it, because TrySetResult ignores later calls. Errors
    /// and completion are dropped, so a failed stream shows up as a WaitAsync timeout rather than
    /// an exception. Continuations run asynchronously, so the awaiting test never resumes on the
    /// thread that called OnNext.
    /// </summary>
    private sealed class Observer<T> : IObserver<T>
    {
        public readonly TaskCompletionSource<T> Received = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void OnNext(T value) => Received.TrySetResult(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }

    [Fact]
    public async Task SaveCollectionDatatype_StoresTheItemsAndTheirClients_AndStreamsThem_EmptyInputSavesNothing()
    {
        await using var host = await TestHost.StartAsync();
        var (datatype, client) = (DatatypeId.New(), ClientAppId.New());
        var streamer = new Observer<(DatatypeId DatatypeId, IEnumerable<(ItemId ItemId, IEnumerable<IDatatypeItem> Items)> Items)>();
        using var _ = host.DataManager.Subscribe(streamer);
        // Item a is requested by two clients and b by one, which gives the three rows expected in
        // InstrumentationRequestingAppIds; b has no interval.
        ItemAndAppIds<ICollectionDatatypeItem>[] items = [TestHost.Item("a", T0, Interval, client, ClientAppId.New()), TestHost.Item("b", T0, null, client)];

        // The empty save runs after subscribing, so if it streamed anything the observer would
        // keep that as its first value and the later item-id check would fail; it must also write
        // no rows.
        await host.DataManager.SaveCollectionDatatypeAsync(datatype, [], CollectionReason.FromRequest, None);
        Assert.Empty(await host.QueryAsync("SELECT * FROM InstrumentationResults"));
        await host.DataManager.SaveCollectionDatatypeAsync(datatype, items, CollectionReason.FromRequest, None);

        var rows = await host.QueryAsync("SELECT DatatypeId, ItemId, Timestamp, TimeZoneOffset, Value, Interval, CollectionId, PluginId, PluginVersion FROM InstrumentationResults ORDER BY ItemId");
        var a = items[0].Item;
        // The timestamp is stored as UTC in round-trip form with the offset in its own column, the
        // value as the item's bytes, the interval as a TimeSpan string and the plugin version the
        // item carries.
        Assert.Equal([datatype.ToString(), "a", "2026-12-01T03:30:00.0000000Z", "05:30:00", "a"u8.ToArray(), "00:05:00", a.CollectionId.ToString(), a.PluginId.ToString(), "1.2"], rows[0]);
        // Column 5 is Interval; item b was saved without one, so it is NULL.
        Assert.Equal(DBNull.Value, rows[1][5]);
        Assert.Equal(3, (await host.QueryAsync("SELECT * FROM InstrumentationRequestingAppIds")).Count);
        // The bounded wait makes a stream that never fires fail the test instead of hanging it.
        var streamed = await streamer.Received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(datatype, streamed.DatatypeId);
        Assert.Equal(["a", "b"], streamed.Items.Select(i => i.ItemId.Value));
    }

    [Fact]
    public async Task PrivateStreaming_SubscriberReceivesSavedItemsUntilUnsubscribed_UnknownSubscriptionThrows()
    {
        await using var host = await TestHost.StartAsync();
        // The private streaming interface is reached through the plugin object itself, not through
        // the data manager.
        IPrivateDataStreamingSupport streaming = host.Plugin;
        var datatype = DatatypeId.New();
        // gone is unsubscribed before the save, kept stays subscribed, and other listens to a
        // different datatype.
        Observer<(DatatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>>)> gone = new(), kept = new(), other = new();
        var subscription = await streaming.SubscribeToDatatypeAsync(datatype, gone, None);
        await streaming.SubscribeToDatatypeAsync(datatype, kept, None);
        await streaming.SubscribeToDatatypeAsync(DatatypeId.New(), other, None);
        await streaming.UnsubscribeFromDatatypeAsync(subscription, None);

        await host.DataManager.SaveCollectionDatatypeAsync(datatype, [TestHost.Item("a", T0, Interval, ClientAppId.New())], CollectionReason.FromRequest, None);

        var (receivedDatatype, received) = await kept.Received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(datatype, receivedDatatype);
        Assert.Equal("a", Assert.Single(received).Item.ItemId.Value);
        // These are checked only after kept has received, so they show that nothing had been
        // delivered to them by then.
        Assert.False(gone.Received.Task.IsCompleted);
        Assert.False(other.Received.Task.IsCompleted);
        // An id that SubscribeToDatatypeAsync never handed out is rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => streaming.UnsubscribeFromDatatypeAsync(DatatypeSubscriptionId.New(), None));
    }

    /// <summary>
    /// Returns the host undisposed, and each caller takes ownership with await using. Of the five
    /// items for the datatype, the ones at T0 minus a minute and one tick past T0 plus an hour fall
    /// just outside the window the tests query. Item b is the only one with no interval. The extra
    /// item under a fresh datatype at T0 checks that reads filter by datatype.
    /// </summary>
    private static async Task<(TestHost Host, DatatypeId Datatype, ClientAppId Client, ClientAppId Other)> SaveSampleAsync()
    {
        var host = await TestHost.StartAsync();
        var (datatype, client, other) = (DatatypeId.New(), ClientAppId.New(), ClientAppId.New());
        await host.DataManager.SaveCollectionDatatypeAsync(datatype,
        [
            TestHost.Item("a", T0.AddMinutes(-1), Interval, client),
            TestHost.Item("a", T0, Interval, client),
            TestHost.Item("b", T0.AddMinutes(30), null, other),
            TestHost.Item("a", T0.AddHours(1), Interval, other),
            TestHost.Item("a", T0.AddHours(1).AddTicks(1), Interval, client)
        ], CollectionReason.FromRequest, None);
        await host.DataManager.SaveCollectionDatatypeAsync(DatatypeId.New(), [TestHost.Item("a", T0, Interval, client)], CollectionReason.FromRequest, None);
        return (host, datatype, client, other);
    }

    [Fact]
    public async Task RetrieveSavedCollectionData_YieldsTheDatatypesItemsInsideTheWindow_BoundsIncluded_OffsetsKept()
    {
        var (host, datatype, _, _) = await SaveSampleAsync();
        await using var _ = host;
        var to = T0.AddHours(1);

        var all = await host.DataManager.RetrieveSavedCollectionDataAsync(datatype, ItemId.All, T0, to, None).ToListAsync();
        var itemA = await host.DataManager.RetrieveSavedCollectionDataAsync(datatype, new ItemId("a"), T0, to, None).ToListAsync();
        var withIds = await host.DataManager.RetrieveSavedCollectionDataWithIdsAsync(datatype, ItemId.All, T0, to, None).ToListAsync();
        var periodic = await host.DataManager.RetrievePeriodicCollectionDataAsync(datatype, ItemId.All, T0, to, None).ToListAsync();

        // Three of the five items lie in [T0, T0+1h], so both bounds are included, while the items
        // one minute before and one tick after are not. Had the other datatype's T0 item leaked
        // in, T0 would appear twice.
        Assert.Equal([T0, T0.AddMinutes(30), to], all.Select(i => i.Timestamp).Order());
        Assert.All(all, i => Assert.Equal(Offset, i.Timestamp.Offset));
        var b = Assert.Single(all, i => i.ItemId.Value == "b");
        Assert.Equal("b"u8.ToArray(), b.SerializedBlob);
        // A null interval comes back as null, and the stored version string comes back parsed as a
        // Version.
        Assert.Equal((null, new Version(1, 2)), (b.Interval, b.PluginVersion));
        Assert.Equal([T0, to], itemA.Select(i => i.Timestamp).Order());
        // Item1 is the stored row id; three distinct ids means each returned item is its own row.
        Assert.Equal(3, withIds.Select(x => x.Item1).Distinct().Count());
        // Periodic data leaves out b, the only item in the window without an interval.
        Assert.Equal([T0, to], periodic.Select(i => i.Timestamp).Order());

        // Taking just the first element abandons each enumeration early. The count of open store
        // files the host reports must be the same afterwards, so an early stop must still release
        // what the query opened.
        var open = host.OpenStoreFiles();
        for (var i = 0; i < 3; i++) await host.DataManager.RetrieveSavedCollectionDataAsync(datatype, ItemId.All, T0, to, None).FirstAsync();
        Assert.Equal(open, host.OpenStoreFiles());
    }

    [Fact]
    public async Task RetrieveSavedCollectionDataForAClient_YieldsOnlyTheItemsThatClientRequested()
    {
        var (host, datatype, client, other) = await SaveSampleAsync();
        await using var _ = host;

        // client owns the items at T0 minus a minute, T0 and one tick past T0 plus an hour, of
        // which only T0 is inside the window. The T0+1h item belongs to other, and the second
        // datatype's T0 item is filtered out by datatype.
        var forClient = await host.DataManager.RetrieveSavedCollectionDataAsync(client.ToString(), datatype, ItemId.All, T0, T0.AddHours(1), None).ToListAsync();
        var forOther = await host.DataManager.RetrieveSavedCollectionDataAsync(other.ToString(), datatype, new ItemId("b"), T0, T0.AddHours(1), None).ToListAsync();

        Assert.Equal(T0, Assert.Single(forClient).Timestamp);
        Assert.Equal(Offset, forClient[0].Timestamp.Offset);
        Assert.Equal("b", Assert.Single(forOther).ItemId.Value);
    }

    [Fact]
    public async Task RetrieveCollectionDataIds_GivesTheStoredRowIds_AnItemNotStoredThrows()
    {
        var (host, datatype, _, _) = await SaveSampleAsync();
        await using var _ = host;
        var saved = await host.DataManager.RetrieveSavedCollectionDataWithIdsAsync(datatype, ItemId.All, T0, T0.AddHours(1), None).ToListAsync();

        // Item2 is the item as returned with its id; looking these items up again must give back
        // the same ids in the same order.
        var ids = await host.DataManager.RetrieveCollectionDataIdsAsync(saved.Select(x => x.Item2), datatype).ToListAsync();

        Assert.Equal(saved.Select(x => x.Item1), ids);
        // No item a was saved at T0 plus one minute, so the lookup throws instead of skipping it.
        var missing = TestHost.Item("a", T0.AddMinutes(1), Interval).Item;
        await Assert.ThrowsAsync<DataStoreException>(async () => await host.DataManager.RetrieveCollectionDataIdsAsync([missing], datatype).ToListAsync());
    }

    [Fact]
    public async Task UpdateCollectionWithClientAppId_AddsClientsToStoredItems_SkipsItemsNotStored()
    {
        var (host, datatype, _, _) = await SaveSampleAsync();
        await using var _ = host;
        var added = ClientAppId.New();
        // Only b matches, so stored[0] is the stored b item.
        var stored = await host.DataManager.RetrieveSavedCollectionDataAsync(datatype, new ItemId("b"), T0, T0.AddHours(1), None).ToListAsync();

        await host.DataManager.UpdateCollectionWithClientAppIdAsync(
            [new(stored[0], [added]), new(TestHost.Item("z", T0, null).Item, [added])], None);

        // The added client now sees exactly b, showing the link was written for the stored item
        // and not for z.
        var forAdded = await host.DataManager.RetrieveSavedCollectionDataAsync(added.ToString(), datatype, ItemId.All, T0, T0.AddHours(1), None).ToListAsync();
        Assert.Equal("b", Assert.Single(forAdded).ItemId.Value);
    }
}
