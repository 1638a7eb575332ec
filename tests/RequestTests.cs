/*
 * Tests how collection requests from client apps are stored, listed, looked up and removed, each
 * test on a new TestHost store. TestHost.Request builds a request from a client, datatype, item,
 * received time and duration. A request counts as expired once its received time plus its duration
 * lies in the past, and expired requests are left out of loads and lookups. Now is read once for
 * the class, so every request built from it shares one reference time.
 */
using Torritix.GalveVex.Sdk.Exceptions;
using Torritix.GalveVex.Sdk.Exceptions.DataManager;

namespace InstrumentationDataManager.Tests;

public class RequestTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    private static readonly TimeSpan Day = TimeSpan.FromDays(1);

    [Fact]
    public async Task SaveCollectionRequest_SavedOnce_ASecondSaveOfTheSameIdThrows()
    {
        await using var host = await TestHost.StartAsync();
        var request = TestHost.Request(ClientAppId.New(), DatatypeId.New(), ItemId.All, Now, Day);

        await host.DataManager.SaveCollectionRequestAsync(request, None);

        // Request ids are unique: saving the same request again throws DtpException and leaves the
        // first row as the only one.
        await Assert.ThrowsAsync<DtpException>(() => host.DataManager.SaveCollectionRequestAsync(request, None));
        Assert.Single(await host.QueryAsync("SELECT * FROM ScheduleRequests"));
    }

    [Fact]
    public async Task LoadCollectionRequests_YieldsTheUnexpiredRequestsWithTheirFields()
    {
        await using var host = await TestHost.StartAsync();
        var all = TestHost.Request(ClientAppId.New(), DatatypeId.New(), ItemId.All, Now, Day);
        // Received an hour ago for two hours, so it stays live for another hour.
        var one = TestHost.Request(ClientAppId.New(), DatatypeId.New(), new ItemId("disk0"), Now.AddHours(-1), TimeSpan.FromHours(2));
        await host.DataManager.SaveCollectionRequestAsync(all, None);
        await host.DataManager.SaveCollectionRequestAsync(one, None);
        // Received two days ago for one day, so it is already expired and left out of the load.
        await host.DataManager.SaveCollectionRequestAsync(TestHost.Request(ClientAppId.New(), DatatypeId.New(), ItemId.All, Now.AddDays(-2), Day), None);

        var loaded = await host.DataManager.LoadCollectionRequestsAsync(None).ToListAsync();

        Assert.Equal(2, loaded.Count);
        foreach (var expected in new[] { all, one })
        {
            var actual = Assert.Single(loaded, r => r.RequestId == expected.RequestId);
            Assert.Equal((expected.ClientAppId, expected.DatatypeId, expected.ItemId, expected.Interval, expected.Duration),
                (actual.ClientAppId, actual.DatatypeId, actual.ItemId, actual.Interval, actual.Duration));
            Assert.Equal(expected.Received, actual.Received);
        }
        // ItemId.All must come back as the all-items marker, not as a plain item id.
        Assert.True(loaded.Single(r => r.RequestId == all.RequestId).ItemId.IsAll);

        // This writes an Interval the loader cannot parse into one row. The row drops out of the
        // next load, and because r?.RequestId would turn a yielded null into a null entry, the
        // equality also shows the row is skipped rather than yielded as null.
        await host.QueryAsync("UPDATE ScheduleRequests SET Interval = 'x' WHERE RequestId = @id", ("@id", one.RequestId.ToString()));
        Assert.Equal([all.RequestId], (await host.DataManager.LoadCollectionRequestsAsync(None).ToListAsync()).Select(r => r?.RequestId));
    }

    [Fact]
    public async Task RetrieveCollectionRequest_YieldsOneClientsUnexpiredRequestsForTheDatatype_AllItemsOrOne()
    {
        await using var host = await TestHost.StartAsync();
        var (client, other, datatype) = (ClientAppId.New(), ClientAppId.New(), DatatypeId.New());
        // Only the a and b requests for client on datatype are live matches. c is expired, one
        // request is for another datatype and one is from another client.
        foreach (var request in new[]
                 {
                     TestHost.Request(client, datatype, new ItemId("a"), Now, Day),
                     TestHost.Request(client, datatype, new ItemId("b"), Now, Day),
                     TestHost.Request(client, datatype, new ItemId("c"), Now.AddDays(-2), Day),
                     TestHost.Request(client, DatatypeId.New(), new ItemId("a"), Now, Day),
                     TestHost.Request(other, datatype, new ItemId("a"), Now, Day)
                 })
        {
            await host.DataManager.SaveCollectionRequestAsync(request, None);
        }

        var allItems = await host.DataManager.RetrieveCollectionRequestAsync(client, datatype, ItemId.All, None).ToListAsync();
        var oneItem = await host.DataManager.RetrieveCollectionRequestAsync(client, datatype, new ItemId("b"), None).ToListAsync();

        Assert.Equal(["a", "b"], allItems.Select(r => r.ItemId.Value).Order());
        Assert.All(allItems, r => Assert.Equal((client, datatype), (r.ClientAppId, r.DatatypeId)));
        // Naming a specific item narrows the result to that item's request.
        Assert.Equal("b", Assert.Single(oneItem).ItemId.Value);
    }

    [Fact]
    public async Task RemoveCollectionRequests_RemovesOneItemOrAllItems_NothingToRemoveThrows()
    {
        await using var host = await TestHost.StartAsync();
        var (client, datatype) = (ClientAppId.New(), DatatypeId.New());
        foreach (var item in new[] { "a", "b", "c" })
        {
            await host.DataManager.SaveCollectionRequestAsync(TestHost.Request(client, datatype, new ItemId(item), Now, Day), None);
        }
        // Another client's request for the same datatype and item must survive every removal
        // below.
        await host.DataManager.SaveCollectionRequestAsync(TestHost.Request(ClientAppId.New(), datatype, new ItemId("a"), Now, Day), None);

        // Removing one item leaves the client's other items in place.
        await host.DataManager.RemoveCollectionRequestsAsync(datatype, client, new ItemId("a"), None);
        Assert.Equal(["b", "c"], (await host.DataManager.RetrieveCollectionRequestAsync(client, datatype, ItemId.All, None).ToListAsync()).Select(r => r.ItemId.Value).Order());

        await host.DataManager.RemoveCollectionRequestsAsync(datatype, client, ItemId.All, None);
        Assert.Empty(await host.DataManager.RetrieveCollectionRequestAsync(client, datatype, ItemId.All, None).ToListAsync());
        // The one remaining row is the other client's request.
        Assert.Single(await host.QueryAsync("SELECT * FROM ScheduleRequests"));

        // Removing when nothing matches throws NoRecordsDeletedException rather than succeeding
        // quietly.
        await Assert.ThrowsAsync<NoRecordsDeletedException>(() => host.DataManager.RemoveCollectionRequestsAsync(datatype, client, ItemId.All, None));
    }
}
