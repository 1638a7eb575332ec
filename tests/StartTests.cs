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
        Assert.Superset(new HashSet<string> { "InstrumentationDatatypes", "ScheduleRequests", "InstrumentationResults", "InstrumentationRequestingAppIds", "CollectionSmiPolicies" }, tables.ToHashSet());
        Assert.Equal(8L, (await host.QueryAsync("SELECT COUNT(*) FROM KnownApplications"))[0][0]);
    }
}
