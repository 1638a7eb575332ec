// The host's part: a stand-in agent creates the plug-in, starts it, waits until it is initialized,
// passes on a few client calls through the host's interfaces, prints what comes back and stops it.
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.DataManager;
using Torritix.GalveVex.Datatypes;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;

var plugin = new InstrumentationDataManager(new Agent());
IDataManager dataManager = plugin;
IFrameworkPlugin framework = plugin;
// RunContinuationsAsynchronously keeps the code after the await from running inline inside the
// event handler that completes this source.
var initialized = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
// The handler is attached before OnStartPlugin so that a move to Initialized during start-up still
// reaches it. TrySetResult is used because the direct state check below may also complete the
// source, and a second completion is then ignored.
dataManager.InitializationStateNotification += (_, e) =>
{
    if (e.CurrentState == InitializationState.Initialized) initialized.TrySetResult();
};
framework.OnStartPlugin();
// Covers the case where initialization had already finished and no notification reaches the
// handler after this point.
if (await dataManager.GetCurrentInitializationStateAsync() == InitializationState.Initialized) initialized.TrySetResult();
// WaitAsync throws a TimeoutException if neither path completes the source within 30 seconds.
await initialized.Task.WaitAsync(TimeSpan.FromSeconds(30));

var ct = CancellationToken.None;
var info = framework.GetAgentPluginInfo();
Console.WriteLine($"Plug-in: {info.PluginName} {info.PluginVersion} {info.PluginGuid:B}");
foreach (var profile in await dataManager.LoadConfigurationProfilesAsync(ct))
{
    Console.WriteLine($"Profile: {profile.ProfileName} ({profile.State})");
}

var client = ClientAppId.New();
// The datatype id comes from the metadata of a newly created CpuDynamicData item.
var datatype = new CpuDynamicData().Metadata.DatatypeId;
// ItemId.All makes the request cover every item of the datatype. The request reason is
// CollectionReason.FromRequest.
var request = CollectionRequestData.Create(client, datatype, ItemId.All, CollectionRequestId.New(), DateTimeOffset.UtcNow,
    TimeSpan.FromMinutes(5), TimeSpan.FromDays(1), CollectionReason.FromRequest);
await dataManager.SaveCollectionRequestAsync(request, ct);
await foreach (var saved in dataManager.RetrieveCollectionRequestAsync(client, datatype, ItemId.All, ct))
{
    Console.WriteLine($"Request: {saved.RequestId} every {saved.Interval} until {saved.Expires:u}");
}

// The retrieval below uses a window of one minute either side of this instant, so only the items
// saved just now fall inside it.
var now = DateTimeOffset.Now;
// Two items, cpu0 and cpu1, each carry a small UTF-8 JSON blob and are tagged with the client id,
// which links them to that client.
var items = new[] { "cpu0", "cpu1" }.Select(item => new ItemAndAppIds<ICollectionDatatypeItem>(new CollectionDatatypeItem
{
    ItemId = new ItemId(item),
    Timestamp = now,
    SerializedBlob = System.Text.Encoding.UTF8.GetBytes($"{{\"core\":\"{item}\"}}"),
    Interval = request.Interval,
    CollectionId = CollectionId.New(),
    PluginId = Guid.NewGuid(),
    PluginVersion = new Version(1, 0)
}, new[] { client })).ToList();
await dataManager.SaveCollectionDatatypeAsync(datatype, items, CollectionReason.FromRequest, ct);
await foreach (var item in dataManager.RetrieveSavedCollectionDataAsync(client.ToString(), datatype, ItemId.All, now.AddMinutes(-1), now.AddMinutes(1), ct))
{
    Console.WriteLine($"Item: {item.ItemId} at {item.Timestamp:O}: {System.Text.Encoding.UTF8.GetString(item.SerializedBlob!)}");
}

Console.WriteLine($"SMI action for model Sample, BIOS 1.2.3: {await dataManager.GetSmiActionAsync("Sample", "1.2.3", ct)}");
framework.OnStopPlugin();
// Awaiting PeriodicCleanupTask keeps the program from printing Stopped and exiting before the
// plug-in's cleanup work has ended.
await plugin.PeriodicCleanupTask;
Console.WriteLine("Stopped");

/// <summary>
/// The agent has no members of its own. It only satisfies the constructor's IAgent parameter.
/// </summary>
internal sealed class Agent : IAgent;
