/*
 * Checks what a started plugin sets up and how its background cleanup behaves. After start it
 * reports its plugin name, seeds six configuration profiles in a fixed order, and creates the
 * tables it uses. On a restart over the same folder, cleanup removes expired requests and results
 * older than the thirty-day retention. The cleanup loop ends when the plugin is stopped.
 */
namespace InstrumentationDataManager.Tests;

public class StartTests
{
    [Fact]
    public async Task Start_ReportsInitialized_WithTheSixProfilesAndThePluginTables()
    {
        await using var host = await TestHost.StartAsync();

        Assert.Equal("Instrumentation Data Manager Plugin", host.Framework.GetAgentPluginInfo().PluginName);
        var profiles = await host.DataManager.LoadConfigurationProfilesAsync(CancellationToken.None);
        Assert.Equal(
            ["DDV_Data_Parity", "Dominator_Data_Parity", "TorritixOptimizer_Data_Parity", "Nova_Data_Parity", "INSTA_Data_Parity", "Generic_Profile"],
            profiles.Select(p => p.ProfileName));
        var tables = (await host.QueryAsync("SELECT name FROM sqlite_master WHERE type = 'table'")).Select(r => (string)r[0]).ToList();
        // Superset lets the store hold other tables besides these.
        Assert.Superset(new HashSet<string> { "InstrumentationDatatypes", "ScheduleRequests", "InstrumentationResults", "InstrumentationRequestingAppIds", "CollectionSmiPolicies" }, tables.ToHashSet());
        // COUNT(*) comes back as a 64-bit integer, hence 8L.
        Assert.Equal(8L, (await host.QueryAsync("SELECT COUNT(*) FROM KnownApplications"))[0][0]);
    }
}

public class CleanupTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Restart_OnTheSameStore_CleanupRemovesExpiredRequestsAndOldResults_KeepsNewer()
    {
        var client = ClientAppId.New();
        var datatype = DatatypeId.New();
        var now = DateTimeOffset.UtcNow;
        // Received 60 days ago for one day, so long expired; current stays live for a day.
        var expired = TestHost.Request(client, datatype, ItemId.All, now.AddDays(-60), TimeSpan.FromDays(1));
        var current = TestHost.Request(client, datatype, ItemId.All, now, TimeSpan.FromDays(1));
        string folder;
        await using (var first = await TestHost.StartAsync())
        {
            folder = first.Folder;
            await first.DataManager.SaveCollectionRequestAsync(expired, None);
            await first.DataManager.SaveCollectionRequestAsync(current, None);
            await first.DataManager.SaveCollectionDatatypeAsync(datatype,
                [TestHost.Item("old", now.AddDays(-31), null, client), TestHost.Item("new", now.AddDays(-29), null, client)], CollectionReason.FromRequest, None);
        }

        // Cleanup runs in the background after start, so the loop polls every 100 ms, for up to
        // about ten seconds, until one request and one result remain.
        await using var second = await TestHost.StartAsync(folder);
        List<object[]> requests = [], results = [];
        for (var tries = 0; tries < 100 && (requests.Count != 1 || results.Count != 1); tries++)
        {
            await Task.Delay(100);
            requests = await second.QueryAsync("SELECT RequestId FROM ScheduleRequests");
            results = await second.QueryAsync("SELECT ItemId FROM InstrumentationResults");
        }
        Assert.Equal(current.RequestId.ToString(), Assert.Single(requests)[0]);
        Assert.Equal("new", Assert.Single(results)[0]);
        Assert.Equal(TimeSpan.FromDays(30), await second.DataManager.GetRetentionDurationAsync());
    }

    [Fact]
    public async Task Stop_EndsTheCleanupLoop()
    {
        var host = await TestHost.StartAsync();
        // The cleanup loop is still running right after start.
        Assert.False(host.Plugin.PeriodicCleanupTask.IsCompleted);

        host.Framework.OnStopPlugin();

        // Throws TimeoutException if the loop has not finished within ten seconds of OnStopPlugin.
        await host.Plugin.PeriodicCleanupTask.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
