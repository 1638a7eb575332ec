/*
 * Runs the instrumentation data manager plug-in the way a host would, so tests can inspect its
 * store. StartAsync points the plug-in at a data folder through the DTP_DATA_FOLDER environment
 * variable, starts it and waits for the Initialized state. QueryAsync and OpenStoreFiles then
 * inspect the store from outside the plug-in, and DisposeAsync stops it and waits for its cleanup
 * task. Test parallelization is off for the assembly because that environment variable is shared
 * by the whole process.
 */
using Microsoft.Data.Sqlite;
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.DataManager;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstrumentationDataManager.Tests;

/// <summary>Plays the host: creates the plug-in on a data folder, starts it, waits for Initialized, stops it.</summary>
internal sealed class TestHost : IAsyncDisposable
{
    /// <summary>
    /// An IAgent implementation with no members of its own, needed only to construct the plug-in.
    /// </summary>
    private sealed class Agent : IAgent;

    private TestHost(string folder, Torritix.GalveVex.DataManager.InstrumentationDataManager plugin)
    {
        Folder = folder;
        Plugin = plugin;
    }

    public string Folder { get; }

    public Torritix.GalveVex.DataManager.InstrumentationDataManager Plugin { get; }

    public IDataManager DataManager => Plugin;

    public IFrameworkPlugin Framework => Plugin;

    public static async Task<TestHost> StartAsync(string? folder = null)
    {
        // Without a folder, each host gets a fresh temporary directory; passing an existing folder
        // lets a test restart the plug-in on the same store.
        folder ??= Directory.CreateTempSubdirectory("dtp-test-").FullName;
        Environment.SetEnvironmentVariable("DTP_DATA_FOLDER", folder);
        var plugin = new Torritix.GalveVex.DataManager.InstrumentationDataManager(new Agent());
        // RunContinuationsAsynchronously keeps the awaiting test from resuming on the thread that
        // raises the plug-in's event.
        var initialized = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        ((IDataManager)plugin).InitializationStateNotification += (_, e) =>
        {
            if (e.CurrentState == InitializationState.Initialized) initialized.TrySetResult();
        };
        ((IFrameworkPlugin)plugin).OnStartPlugin();
        // This also covers the plug-in having already reached Initialized before the handler ran;
        // TrySetResult makes a second signal harmless.
        if (await ((IDataManager)plugin).GetCurrentInitializationStateAsync() == InitializationState.Initialized) initialized.TrySetResult();
        // WaitAsync throws TimeoutException after 30 seconds if the plug-in never initializes.
        await initialized.Task.WaitAsync(TimeSpan.FromSeconds(30));
        return new TestHost(folder, plugin);
    }

    /// <summary>Runs SQL on the plug-in's store file, as another reader of the store would.</summary>
    public async Task<List<object[]>> QueryAsync(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new SqliteConnection($"Data Source={Path.Combine(Folder, "Instrumentation.db")}");
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // Each name must match a placeholder in sql, for example ("$id", 5) for "$id".
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object[]>();
        while (await reader.ReadAsync())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Counts this process's open handles on the store's files.</summary>
    public int OpenStoreFiles() => Directory.GetFiles("/proc/self/fd").Count(fd =>
    {
        // Each /proc/self/fd entry is a Linux symlink to an open file, so this count works only on
        // Linux. An entry is counted when its target path starts with Folder. Entries that cannot
        // be resolved throw IOException and are skipped.
        try { return File.ResolveLinkTarget(fd, false)?.FullName.StartsWith(Folder) == true; }
        catch (IOException) { return false; }
    });

    /// <summary>
    /// The request gets a fresh id, a fixed five-minute value and the FromRequest reason.
    /// </summary>
    public static CollectionRequestData Request(ClientAppId client, DatatypeId datatype, ItemId item, DateTimeOffset received, TimeSpan duration) =>
        CollectionRequestData.Create(client, datatype, item, CollectionRequestId.New(), received, TimeSpan.FromMinutes(5), duration, CollectionReason.FromRequest);

    public static ItemAndAppIds<ICollectionDatatypeItem> Item(string item, DateTimeOffset timestamp, TimeSpan? interval, params ClientAppId[] clients) =>
        new(new CollectionDatatypeItem
        {
            ItemId = new ItemId(item),
            Timestamp = timestamp,
            SerializedBlob = System.Text.Encoding.UTF8.GetBytes(item),
            Interval = interval,
            CollectionId = CollectionId.New(),
            PluginId = Guid.NewGuid(),
            PluginVersion = new Version(1, 2)
        }, clients);

    public async ValueTask DisposeAsync()
    {
        Framework.OnStopPlugin();
        // The plug-in is stopped first, because the cleanup task is awaited only after stopping; a
        // TimeoutException is thrown after 30 seconds.
        await Plugin.PeriodicCleanupTask.WaitAsync(TimeSpan.FromSeconds(30));
    }
}
