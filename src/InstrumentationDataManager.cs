/*
 * Runs a data-manager plugin that creates the instrumentation tables, seeds them with hard-coded
 * client applications and configuration profiles, and answers datatype-state queries. The
 * constructor registers readiness conditions and starts a background task that waits for the base
 * data manager, then runs table creation, application registration, profile registration and SMI
 * policy population in that order. Once every condition holds, it signals initialization, and
 * public calls such as LoadDatatypeStateAsync wait for that signal before touching any table.
 * Stopping the plugin cancels the shared token, which ends pending initialization waits.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.Analytics;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Common.Attributes;
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.Common.Utilities.Helpers;
using Torritix.GalveVex.Datatypes;
using Torritix.GalveVex.Instrumentation;
using Torritix.GalveVex.Metadata;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Exceptions;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.GalveVex.Sdk.Common.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.BaseClasses;
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Newtonsoft.Json;
using System.Data;
using System.Runtime.CompilerServices;
using SdkIds = Torritix.GalveVex.Sdk.Common.Identifiers;
using static Torritix.GalveVex.Metadata.CollectionMetadataHelper;

namespace Torritix.GalveVex.DataManager;

/// <summary>
/// The Instrumentation Data Manager Plugin provides access to data manager
/// </summary>
[DtpPlugin("{2f2b6c6b-b306-4a6c-933a-71ac7ae1db30}", Name, Description)]
[DtpPublisher]
[PublishedInterface(typeof(IDataManager), typeof(IPrivateDataStreamingSupport))]
[PluginRequires(Id = "{024189cd-e1fe-49a9-b07e-e0d9ac262945}", Version = "2.2.2.7456", AllowDynamicResolving = false)]
public sealed partial class InstrumentationDataManager
    : BaseDataManager,
    IDataManager,
    IPrivateDataStreamingSupport
{
    /// <summary>
    /// Name and Description feed both the DtpPlugin attribute and GetAgentPluginInfo, so changing
    /// them changes the plugin's registered identity text in both places.
    /// </summary>
    private const string Name = "Instrumentation Data Manager Plugin";
    /// <summary>
    /// Passed to the base constructor as the log identifier.
    /// </summary>
    private const string LogId = "InstrDataManager";
    private const string Description = "Provides access to instrumentation data and entity methods";

    /// <summary>
    /// Table handles start as null! and are only assigned during table creation in
    /// OnBaseInitialized; the readiness conditions test several of them against null, so code must
    /// not read them before the initialization signal.
    /// </summary>
    private IDataTable _instrumentationResults = null!;
    private IDataTable _requestingAppIds = null!;
    private IDataTable _scheduleRequests = null!;
    private IDataTable _datatypes = null!;
    private IDataTable _collectionSmiPolicies = null!;
    /// <summary>
    /// Must be non-null before initialization can be signalled, because it is one of the registered
    /// readiness conditions.
    /// </summary>
    private ConfigurationProfileDataManagerHelper _configurationProfiles = null!;
    /// <summary>
    /// Set in OnBaseInitialized only after the base reports Initialized, and read by the first
    /// readiness condition.
    /// </summary>
    private bool _baseInitialized;
    /// <summary>
    /// Built once in the constructor and holds the conditions that gate every public data call.
    /// </summary>
    private readonly InitializationNotificationSupport _notificationSupport;

    /// <summary>
    /// Get a datatype ID by fetching metadata from its type
    /// </summary>
    private static DatatypeId GetDatatypeId<T>() where T : IMetadataProvider<CollectionDatatypeMetadata>, new() =>
        new T().Metadata.DatatypeId;

    /// <summary>
    /// Get the IDs of the datatypes used by the DDV Lite profile.
    /// </summary>
    private static IEnumerable<DatatypeId> GetDdvLiteDatatypeIds() => new[]
    {
        GetDatatypeId<BuiltInDisplayInfo>(),
        GetDatatypeId<BluetoothDynamicInfo>(),
        GetDatatypeId<CpuDynamicData>(),
        GetDatatypeId<LANDynamicData>(),
        GetDatatypeId<MemoryDynamicInfo>(),
        GetDatatypeId<OSSystemPerf>(),
        GetDatatypeId<SmartDynamicInfo>(),
        GetDatatypeId<WLANDynamicData>(),
        GetDatatypeId<OperatingSystemInfo>(),
        GetDatatypeId<SystemInformation>(),
        GetDatatypeId<MonitorInfo>(),
        GetDatatypeId<MemoryStaticInfo>(),
        GetDatatypeId<LogicalDriveDynamicInfo>(),
        GetDatatypeId<LogicalDriveStaticInfo>(),
        GetDatatypeId<DimmInfo>(),
        GetDatatypeId<SecurityProductInfo>(),
        GetDatatypeId<DriverInfo>(),
        GetDatatypeId<PhysicalDiskStaticInfo>(),
        GetDatatypeId<PhysicalDiskDynamicInfo>(),
        GetDatatypeId<CableInfo>(),
        GetDatatypeId<DiagnosticPerformanceEvent>(),
        GetDatatypeId<BsodEvent>(),
        GetDatatypeId<SmartNvmeInfo>(),
        GetDatatypeId<ApplicationCrashEvent>(),
        GetDatatypeId<WWANData>(),
        GetDatatypeId<WWANStaticData>(),
        GetDatatypeId<WWANDynamicData>(),
        GetDatatypeId<FanData>(),
        GetDatatypeId<ThermalInfo>(),
        GetDatatypeId<PowerPlan>(),
        GetDatatypeId<BatteryDynamicData>(),
        GetDatatypeId<ChargerDynamicInfo>(),
        GetDatatypeId<EpsaLog>(),
        GetDatatypeId<VideoAdapterInfo>(),
        GetDatatypeId<CpuStaticInfo>(),
        GetDatatypeId<OsRestartShutdownInfo>(),
        GetDatatypeId<OsBootInfo>(),
        GetDatatypeId<SystemboardInfo>(),
        GetDatatypeId<SmartStaticInfo>(),
        GetDatatypeId<BatteryStaticData>(),
        GetDatatypeId<BatteryAnalyticsData>(),
        GetDatatypeId<BluetoothStaticInfo>(),
        GetDatatypeId<LANStaticData>(),
        GetDatatypeId<WLANStaticData>(),
        GetDatatypeId<PowerBiosLog>(),
        GetDatatypeId<ProgressBiosLog>(),
        GetDatatypeId<ThermalBiosLog>(),
        GetDatatypeId<BiosLedBiosLog>(),
        GetDatatypeId<NvidiaGraphicDynamicInfo>(),
        GetDatatypeId<NvidiaGraphicStaticInfo>(),
        GetDatatypeId<AmdGraphicDynamicInfo>(),
        GetDatatypeId<AmdGraphicStaticInfo>(),
        GetDatatypeId<LidState>(),
        GetDatatypeId<LidStateChangeEvent>(),
        GetDatatypeId<PowerSource>(),
        GetDatatypeId<PowerSourceChangeEvent>(),
        GetDatatypeId<SuspendResumeEvent>(),
        GetDatatypeId<ModernStandbyData>(),
        GetDatatypeId<ServiceStatus>(),
        GetDatatypeId<FreefallSensorReading>(),
        GetDatatypeId<WERBsodEvent>()
};

    /// <summary>
    /// Get the retention duration for stored instrumentation data
    /// </summary>
    public ValueTask<TimeSpan> GetRetentionDurationAsync() => ValueTask.FromResult(_retentionDuration);

    /// <summary>
    /// Gets the registry key for sub agents associated with this manager
    /// </summary>
    protected override string SubAgentKey => @"HKEY_LOCAL_MACHINE\SOFTWARE\TORRITIX\DTP.Instrumentation.SubAgent";

    /// <summary>
    /// Get a list of all known client applications at the time this plugin was written.
    /// </summary>
    private readonly List<ClientApplication> _knownApplications = ApplicationContracts.KnownApplications.Concat(
        new[]
        {
            new ClientApplication(new SdkIds.ClientAppId("{675f1370-b7ce-4113-8d6e-a128ee3bb74b}"), "SampleSubAgent"),
            new ClientApplication(new SdkIds.ClientAppId("{0d215ac8-a3ed-4c31-8084-eb541d929f55}"), "TransmissionSampleSubAgent")
        }).ToList();

    /// <summary>
    /// Get a list of all known configuration profiles at the time this plugin was written.
    /// </summary>
    private readonly List<ConfigurationProfile> _knownConfigurationProfiles = new()
    {
        new()
        {
            // This profile takes its datatype list from GetDdvLiteDatatypeIds, which builds each
            // ID from a fresh metadata instance when the field initializer runs. The other
            // profiles below list their IDs inline, and the INSTA and Generic profiles carry empty
            // lists. Generic_Profile reuses the SampleSubAgent ID that also appears in
            // _knownApplications.
            ProfileId = new Sdk.Common.Identifiers.ProfileId("{eedefee9-4dfa-4d59-bdc6-3049e036b661}"),
            ProfileName = "DDV_Data_Parity",
            AssociatedClientApplications = new[] { ApplicationContracts.Application("DDVLite") },
            DatatypeIds = GetDdvLiteDatatypeIds(),
            State = ProfileState.Active
        },
        new()
        {
            ProfileId = new Sdk.Common.Identifiers.ProfileId("{599310a2-83da-47e6-aef4-b4b09aa6ce81}"),
            ProfileName = "Dominator_Data_Parity",
            AssociatedClientApplications = new[] { ApplicationContracts.Application("Dominator") },
            DatatypeIds = new[]
            {
                GetDatatypeId<LogicalDriveDynamicInfo>(),
                GetDatatypeId<LogicalDriveStaticInfo>()
            },
            State = ProfileState.Active
        },
        new()
        {
            ProfileId = new Sdk.Common.Identifiers.ProfileId("{82144297-65d3-4375-94ee-edab141659dc}"),
            ProfileName = "TorritixOptimizer_Data_Parity",
            AssociatedClientApplications = new[] { ApplicationContracts.Application("TorritixOptimizer") },
            DatatypeIds = new[] { GetDatatypeId<BiosEventData>() },
            State = ProfileState.Active
        },
        new()
        {
            ProfileId = new Sdk.Common.Identifiers.ProfileId("{c1e7d073-1353-44b6-af88-d1370796df39}"),
            ProfileName = "Nova_Data_Parity",
            AssociatedClientApplications = new[] { ApplicationContracts.Application("Nova") },
            DatatypeIds = new[] { GetDatatypeId<BiosEventData>() },
            State = ProfileState.Active
        },
        new()
        {
            ProfileId = new Sdk.Common.Identifiers.ProfileId("{5685d738-b202-4eb9-bf95-c5969a20adc4}"),
            ProfileName = "INSTA_Data_Parity",
            AssociatedClientApplications = new[] { ApplicationContracts.Application("IntelligentAndSmartTelemetryAcquisition") },
            DatatypeIds = Enumerable.Empty<DatatypeId>(),
            State = ProfileState.Active
        },
        new()
        {
            ProfileId = new Sdk.Common.Identifiers.ProfileId("{a7c31acf-6126-49b3-be8b-ccb1ff21eb5f}"),
            ProfileName = "Generic_Profile",
            AssociatedClientApplications = new[]
            {
                ApplicationContracts.Application("SupportAssist"),
                new ClientApplication(new SdkIds.ClientAppId("{675f1370-b7ce-4113-8d6e-a128ee3bb74b}"), "SampleSubAgent")
            },
            DatatypeIds = Enumerable.Empty<DatatypeId>(),
            State = ProfileState.Active
        }
    };

    /// <summary>
    /// Retention period of 30 days
    /// </summary>
    private readonly TimeSpan _retentionDuration = TimeSpan.FromDays(30.0);

    /// <summary>
    /// Map of currently open subscriptions - keyed by data type
    /// </summary>
    private Dictionary<DatatypeId, List<IObserver<(DatatypeId DatatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> Items)>>> _privateStreaming = new();

    /// <summary>
    /// Map of currently open subscriptions - keyed by subscription ID
    /// </summary>
    private Dictionary<DatatypeSubscriptionId, (DatatypeId DatatypeId, IObserver<(DatatypeId DatatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> Items)> Observer)> _privateStreamingSubscriptions = new();

    /// <summary>
    /// Create the plugin and set up its initialization conditions.
    /// </summary>
    public InstrumentationDataManager(IAgent agent) : base(LogId, SupportFlags.Register | SupportFlags.Stream, "Instrumentation")
    {
        // Each condition is a lambda, so it reads the field's current value every time the
        // conditions are checked, not its value at construction.
        _notificationSupport = new InitializationNotificationSupport(this, _log, new[]
        {
            new InitializationNotificationCondition("BaseDataManager initialized", () => _baseInitialized),
            new InitializationNotificationCondition("Instrumentation Results Table ready", () => _instrumentationResults != null),
            new InitializationNotificationCondition("Schedule Requests Table ready", () => _scheduleRequests != null),
            new InitializationNotificationCondition("Datatype Table ready", () => _datatypes != null),
            new InitializationNotificationCondition("Configuration Profiles Table ready", () => _configurationProfiles != null)
        });
        // Forwards the helper's state notifications through the plugin's own
        // InitializationStateNotification event, so subscribers see them as coming from this
        // plugin.
        _notificationSupport.InitializationStateNotification += (s, e) => InitializationStateNotification?.SafeInvoke(s, e);

        // Fire-and-forget: the constructor returns at once while the background task waits for
        // base initialization; the discarded task is never awaited.
        _ = Task.Run(async () =>
        {
            // OnBaseInitialized receives whatever state the base reaches, and it does nothing
            // unless that state is Initialized.
            OnBaseInitialized(await BaseInitialization);
        });
    }
    #region IFrameworkPlugin methods

    /// <summary>
    /// Gets an <see cref="AgentPluginInfo"/> for the plugin
    /// </summary>
    public AgentPluginInfo GetAgentPluginInfo() => new()
    {
        PluginName = Name,
        PluginGuid = Common.PluginInformation.Instrumentation.DataManager.Guid,
        PluginVersion = "2.2.2.7456",
        PluginDescription = Description,
        PluginEnabled = true,
        PluginApiVersion = "2.2.2.7456"
    };

    /// <summary>
    /// Start the plugin
    /// </summary>
    public void OnStartPlugin()
    {
        // Logs the start message; the disposable below logs the completion message when the method
        // scope ends.
        _log.Trace($"{nameof(OnStartPlugin)}: Starting...");
        // The using declaration disposes at the end of the method, which runs the "Started" trace
        // last.
        using var _ = new Disposable(() => _log.Trace($"{nameof(OnStartPlugin)}: Started"), _log);
    }

    /// <summary>
    /// Perform tasks when the plugin is stopping.
    /// </summary>
    public void OnStopPlugin()
    {
        // Same start/finish trace pattern as OnStartPlugin, with the "Stopped" trace written when
        // the method exits.
        _log.Trace($"{nameof(OnStopPlugin)}: Stopping...");
        using var _ = new Disposable(() => _log.Trace($"{nameof(OnStopPlugin)}: Stopped"), _log);
        // Cancelling first aborts any initialization step still blocked in Wait.
        _tokenSource?.Cancel();
        // The token source is disposed after cancelling and then cleared; the null-conditional
        // calls let a second stop do nothing.
        _tokenSource?.Dispose();
        _tokenSource = null;
    }
    #endregion

    /// <summary>
    /// Respond to the base database being initialized
    /// </summary>
    /// <param name="state"></param>
    private void OnBaseInitialized(InitializationState state)
    {
        // Any state other than Initialized leaves _baseInitialized false, so the readiness
        // conditions never pass and no tables are created.
        if (state != InitializationState.Initialized)
        {
            return;
        }

        // Satisfies the first readiness condition before the tables are built.
        _baseInitialized = state == InitializationState.Initialized;
        // This token is passed to every step below, so a plugin stop during startup cancels the
        // remaining work.
        var cancellationToken = _tokenSource!.Token;
        // Failures or cancellations in any step end up in the catch below and skip the remaining
        // steps and the initialization signal.
        try
        {
            // The tables must exist before the next steps insert applications, profiles and
            // policies, so this order must be kept.
            CreateInstrumentationTablesAsync(cancellationToken).Wait(cancellationToken);
            // Registers the built-in application list plus the two sample sub-agents.
            AddKnownAppsAsync(_knownApplications, cancellationToken).Wait(cancellationToken);
            // Runs after the applications are added, since each profile refers to client
            // applications.
            AddConfigurationProfilesAsync(_knownConfigurationProfiles, cancellationToken).Wait(cancellationToken);
            // The last seeding step; it populates the collection SMI policies table.
            PopulateCollectionSmiPoliciesTableAsync(cancellationToken).Wait(cancellationToken);
            // The signal is sent only when every registered condition holds; otherwise callers of
            // WaitForStartAsync are not released by this path.
            if (_notificationSupport.InitializationConditionsMet())
            {
                _notificationSupport.SignalInitialization();
            }
        }
        catch (Exception ex)
        {
            // The error is logged and the exception detail goes to the debug level; the plugin
            // then stays unsignalled.
            _log.Error("An exception occurred while initializing InstrumentationDataManager").Debug(ex);
        }
    }

    #region IDataManager methods

    /// <summary>
    /// Restore the last known state of the specified datatype.
    /// </summary>
    /// <param name="datatypeId">The <see cref="DatatypeId"/> of the datatype whose state should be restored.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> that the operation will respond to.</param>
    /// <remarks>
    /// This method should only return information needed to operate the service. If the consumer
    /// needs more detailed information they should use the datatype API directly.
    /// </remarks>
    public async Task<DatatypeState> LoadDatatypeStateAsync(DatatypeId datatypeId, CancellationToken cancellationToken)
    {
        // The token source from LinkToken supplies the token for every await below and is disposed
        // in the finally block.
        var cts = LinkToken(cancellationToken);
        var ct = cts.Token;

        try
        {
            // Blocks until initialization has been signalled, so _datatypes is assigned before it
            // is read.
            await _notificationSupport.WaitForStartAsync(ct);
            _log.Trace($"{nameof(LoadDatatypeStateAsync)}: Restoring datatype {datatypeId} state ...");

            // Builds a parameter named DatatypeId; paired with "=" below, it asks for rows whose
            // DatatypeId column equals the given ID.
            var parameter = await CreateParameterAsync(nameof(DatatypeId), datatypeId, ct);
            (IDbDataParameter field, string op)[] dtid = { (parameter, "=") };
            // The returned result set is disposed when the method exits, including on the early
            // Off return.
            using var results = await _datatypes.ReadRecordAsync(dtid, cancellationToken: ct);

            // Only the first table of the result is examined.
            var table = results.Tables[0];
            // A missing table, no rows or a null first row all count as "never recorded".
            if (table?.Rows == null || table.Rows.Count == 0 || table.Rows[0] == null)
            {
                // Example: a datatype that has no row in the datatype table yet is reported as Off
                // rather than causing an error.
                return DatatypeState.Off;
            }

            // Only the first matching row is used. The integer State column is cast straight to
            // the enum, so a stored number that matches no member comes back as that raw value.
            var state = (DatatypeState)table.Rows[0].GetIntegerField("State");
            _log.Trace($"Datatype: {datatypeId}: State: {state}");
            return state;
        }
        finally
        {
            // Disposes the linked source on every exit path, including cancellation and exceptions
            // from the read.
            cts?.Dispose();
        }
    }
    #endregion
}
