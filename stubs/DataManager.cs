// Stand-in for the agent host's SDK: the data-manager interfaces the host calls, the base data manager,
// initialization notification, the configuration-profile helper and the gateway to the host's other data managers.
using System.Data;
using System.Text.Json;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Gateways;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager
{
    [Flags]
    public enum SupportFlags { None = 0, Register = 1, Stream = 2 }

    public interface IInitializationNotificationSupport
    {
        event EventHandler<InitializationStateEventArgs> InitializationStateNotification;
        ValueTask<InitializationState> GetCurrentInitializationStateAsync();
    }

    public interface IRegistrationSupport
    {
        Task SaveCollectionRequestAsync(CollectionRequestData request, CancellationToken cancellationToken);
        IAsyncEnumerable<CollectionRequestData> LoadCollectionRequestsAsync(CancellationToken cancellationToken);
        IAsyncEnumerable<CollectionRequestData> RetrieveCollectionRequestAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken);
        Task RemoveCollectionRequestsAsync(DatatypeId datatypeId, ClientAppId clientAppId, ItemId itemId, CancellationToken cancellationToken);
    }

    /// <summary>The host subscribes its datatype streamers here; each receives the items the data manager streams.</summary>
    public interface IStreamingSupport : IObservable<(DatatypeId DatatypeId, IEnumerable<(ItemId ItemId, IEnumerable<IDatatypeItem> Items)> Items)>;

    public interface IDataManagement
    {
        Task SaveCollectionDatatypeAsync(DatatypeId datatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> itemAndAppIdCollection, CollectionReason reason, CancellationToken cancellationToken);
        IAsyncEnumerable<ICollectionDatatypeItem> RetrieveSavedCollectionDataAsync(DatatypeId datatypeId, ItemId itemId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken);
        IAsyncEnumerable<(long, ICollectionDatatypeItem)> RetrieveSavedCollectionDataWithIdsAsync(DatatypeId datatypeId, ItemId itemId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken);
        IAsyncEnumerable<ICollectionDatatypeItem> RetrievePeriodicCollectionDataAsync(DatatypeId datatypeId, ItemId itemId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken);
        IAsyncEnumerable<ICollectionDatatypeItem> RetrieveSavedCollectionDataAsync(string clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken);
        IAsyncEnumerable<long> RetrieveCollectionDataIdsAsync(IEnumerable<ICollectionDatatypeItem> items, DatatypeId datatypeId, CancellationToken cancellationToken = default);
        Task UpdateCollectionWithClientAppIdAsync(IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> items, CancellationToken cancellationToken);
        ValueTask<TimeSpan> GetRetentionDurationAsync();
    }

    public interface IDatatypeStatePersistence
    {
        Task SaveIfNotFoundDatatypeStateAsync(DatatypeId datatypeId, string name, Version version, DatatypeState datatypeState, CancellationToken cancellationToken);
        Task<DatatypeState> LoadDatatypeStateAsync(DatatypeId datatypeId, CancellationToken cancellationToken);
        Task<bool> UpdateDatatypeStateAsync(DatatypeId datatypeId, DatatypeState datatypeState, CancellationToken cancellationToken);
    }

    public interface IConfigurationProfilePersistence
    {
        Task<List<IConfigurationProfile>> LoadConfigurationProfilesAsync(CancellationToken cancellationToken);
        Task<ProfileState> GetProfileStateAsync(ProfileId profileId, CancellationToken cancellationToken);
        Task<bool> UpdateConfigurationProfileStateAsync(ProfileId configurationProfileId, ProfileState profileState, CancellationToken cancellationToken);
    }

    public interface IDataManager : IRegistrationSupport, IStreamingSupport, IDataManagement, IInitializationNotificationSupport,
        IDatatypeStatePersistence, IConfigurationProfilePersistence
    {
        ValueTask<SmiAction> GetSmiActionAsync(string modelName, string biosVersion, CancellationToken cancellationToken);
    }

    public interface IPrivateDataStreamingSupport
    {
        ValueTask<DatatypeSubscriptionId> SubscribeToDatatypeAsync(DatatypeId datatypeId,
            IObserver<(DatatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>>)> observer, CancellationToken cancellationToken);
        Task UnsubscribeFromDatatypeAsync(DatatypeSubscriptionId subscriptionId, CancellationToken cancellationToken);
    }

    public sealed record InitializationNotificationCondition(string Name, Func<bool> IsMet);

    /// <summary>Tells the owner's listeners, once, that every condition was met and the owner is initialized.</summary>
    public sealed class InitializationNotificationSupport
    {
        private readonly object _owner;
        private readonly IDtpLog _log;
        private readonly IReadOnlyList<InitializationNotificationCondition> _conditions;
        private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

        public InitializationNotificationSupport(object owner, IDtpLog log, IEnumerable<InitializationNotificationCondition> conditions)
        {
            _owner = owner;
            _log = log;
            _conditions = conditions.ToList();
            (owner as Utilities.BaseClasses.BaseDataManager)?.NotificationSupport.TrySetResult(this);
        }

        public bool InitializationConditionsMet()
        {
            var unmet = _conditions.Where(c => !c.IsMet()).Select(c => c.Name).ToList();
            if (unmet.Count > 0)
            {
                _log.Trace($"Initialization conditions not met: {string.Join(", ", unmet)}");
            }
            return unmet.Count == 0;
        }

        public void SignalInitialization()
        {
            if (_started.TrySetResult())
            {
                _log.Info("Initialized");
                InitializationStateNotification?.SafeInvoke(_owner, new InitializationStateEventArgs(InitializationState.Initialized));
            }
        }

        public Task WaitForStartAsync(CancellationToken cancellationToken) => _started.Task.WaitAsync(cancellationToken);

        public ValueTask<InitializationState> GetCurrentInitializationStateAsync() =>
            ValueTask.FromResult(_started.Task.IsCompleted ? InitializationState.Initialized : InitializationState.Uninitialized);
    }

    /// <summary>Keeps configuration profiles in a table of its own; adding a stored profile keeps its stored state.</summary>
    public sealed class ConfigurationProfileDataManagerHelper
    {
        private readonly SqliteDataStore _dataStore;
        private readonly IDataTable _profiles;

        private ConfigurationProfileDataManagerHelper(SqliteDataStore dataStore, IDataTable profiles)
        {
            _dataStore = dataStore;
            _profiles = profiles;
        }

        public static async Task<ConfigurationProfileDataManagerHelper> CreateAsync(SqliteDataStore dataStore, IDtpLog log, string name, CancellationToken cancellationToken)
        {
            ColumnInfo[] columns =
            [
                new("ProfileId", typeof(Guid), ColumnConstraint.PrimaryKeyNotNull),
                new("ProfileName", typeof(string), ColumnConstraint.NotNull),
                new("ClientApplications", typeof(string), ColumnConstraint.NotNull),
                new("DatatypeIds", typeof(string), ColumnConstraint.NotNull),
                new("State", typeof(int), ColumnConstraint.NotNull)
            ];
            log.Trace($"Creating the {name} configuration profiles table");
            return new(dataStore, await dataStore.CreateTableAsync($"{name}ConfigurationProfiles", new VersionInfo(0, 0, 0, 1), columns, CreationDisposition.CreateIfDoesNotExist, cancellationToken));
        }

        public async Task AddConfigurationProfilesAsync(IEnumerable<ConfigurationProfile> profiles, CancellationToken cancellationToken)
        {
            foreach (var profile in profiles)
            {
                var key = _dataStore.CreateParameter("ProfileId", profile.ProfileId);
                IDbDataParameter[] values =
                [
                    _dataStore.CreateParameter("ProfileName", profile.ProfileName),
                    _dataStore.CreateParameter("ClientApplications", JsonSerializer.Serialize(profile.AssociatedClientApplications)),
                    _dataStore.CreateParameter("DatatypeIds", JsonSerializer.Serialize(profile.DatatypeIds))
                ];
                if (await _profiles.UpdateRecordAsync(key, values, cancellationToken) == 0)
                {
                    await _profiles.CreateRecordAsync([key, .. values, _dataStore.CreateParameter("State", profile.State)], cancellationToken);
                }
            }
        }

        public async Task<List<IConfigurationProfile>> LoadConfigurationProfilesAsync(CancellationToken cancellationToken)
        {
            using var rows = await _profiles.ReadRecordAsync(cancellationToken: cancellationToken);
            return rows.Tables[0].AsEnumerable().Select(IConfigurationProfile (row) => new ConfigurationProfile
            {
                ProfileId = new ProfileId(row.Field<string>("ProfileId")!),
                ProfileName = row.Field<string>("ProfileName")!,
                AssociatedClientApplications = JsonSerializer.Deserialize<ClientApplication[]>(row.Field<string>("ClientApplications")!)!,
                DatatypeIds = JsonSerializer.Deserialize<DatatypeId[]>(row.Field<string>("DatatypeIds")!)!,
                State = (ProfileState)row.GetIntegerField("State")
            }).ToList();
        }

        /// <summary>The stored state; <see cref="ProfileState.Inactive"/> for a profile that is not stored.</summary>
        public async Task<ProfileState> GetProfileStateAsync(ProfileId profileId, CancellationToken cancellationToken)
        {
            using var rows = await _profiles.ReadRecordAsync([(_dataStore.CreateParameter("ProfileId", profileId), "=")], null, cancellationToken);
            return rows.Tables[0].Rows.Count == 0 ? ProfileState.Inactive : (ProfileState)rows.Tables[0].Rows[0].GetIntegerField("State");
        }

        public async Task<bool> UpdateConfigurationProfileStateAsync(ProfileId profileId, ProfileState profileState, CancellationToken cancellationToken) =>
            await _profiles.UpdateRecordAsync(_dataStore.CreateParameter("ProfileId", profileId), [_dataStore.CreateParameter("State", profileState)], cancellationToken) == 1;
    }
}

namespace Torritix.GalveVex.Sdk.Common.Gateways
{
    public enum ConsumerType { BulkAnalytics }

    public sealed record DatatypeItemSet(DatatypeId DatatypeId, ItemId ItemId, long HeadItemId, IDatatypeItem Item);

    /// <summary>
    /// The way to the host's other data managers. The host is not rebuilt here: this gateway has no other
    /// data manager to ask, so it yields no items.
    /// </summary>
    public sealed class DataManagerGateway
    {
        public async IAsyncEnumerable<DatatypeItemSet> GetItemDatatypesSinceItemIdAsync(DatatypeId datatypeId, ItemId itemId, ConsumerType consumerType,
            bool includeDeleted, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            yield break;
        }
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.BaseClasses
{
    /// <summary>
    /// Opens the data manager's store, gives its state through <see cref="BaseInitialization"/>, and once the data manager
    /// reports that it is initialized runs <see cref="PeriodicCleanupAsync"/>, then again on an interval until it stops.
    /// </summary>
    public abstract class BaseDataManager : IStreamingSupport
    {
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(1);
        private readonly List<IObserver<(DatatypeId, IEnumerable<(ItemId, IEnumerable<IDatatypeItem>)>)>> _streamers = [];
        internal readonly TaskCompletionSource<InitializationNotificationSupport> NotificationSupport = new(TaskCreationOptions.RunContinuationsAsynchronously);
        protected readonly IDtpLog _log;
        protected readonly SqliteDataStore _dataStore;
        protected CancellationTokenSource? _tokenSource = new();

        protected BaseDataManager(string logId, SupportFlags supportFlags, string dataStoreName)
        {
            _log = new DtpLog(logId);
            _dataStore = new SqliteDataStore(dataStoreName);
            var token = _tokenSource.Token;
            BaseInitialization = Task.Run(async () =>
            {
                try
                {
                    await _dataStore.OpenAsync(token);
                    _log.Trace($"Data store {_dataStore.FilePath} open");
                    return InitializationState.Initialized;
                }
                catch (Exception ex)
                {
                    _log.Error(ex, $"Cannot open the data store {_dataStore.FilePath}.");
                    return InitializationState.Failed;
                }
            });
            PeriodicCleanupTask = Task.Run(() => RunPeriodicCleanupAsync(token));
        }

        /// <summary>The state of the base once its store is open, or could not be opened.</summary>
        protected Task<InitializationState> BaseInitialization { get; }

        /// <summary>The cleanup loop; it ends when the data manager stops.</summary>
        public Task PeriodicCleanupTask { get; }

        protected abstract string SubAgentKey { get; }

        protected CancellationToken ApplicationCancellationToken => _tokenSource?.Token ?? new CancellationToken(true);

        protected SqliteDataStore DatabaseConnection => _dataStore;

        protected DataManagerGateway DataManagerGateway { get; } = new();

        protected abstract Task PeriodicCleanupAsync(CancellationToken cancellationToken);

        private async Task RunPeriodicCleanupAsync(CancellationToken cancellationToken)
        {
            try
            {
                await WaitForInitializationCompleteAsync(cancellationToken);
                while (true)
                {
                    await PeriodicCleanupAsync(cancellationToken);
                    await Task.Delay(CleanupInterval, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                _log.Trace("Periodic cleanup stopped");
            }
        }

        protected async Task WaitForInitializationCompleteAsync(CancellationToken cancellationToken) =>
            await (await NotificationSupport.Task.WaitAsync(cancellationToken)).WaitForStartAsync(cancellationToken);

        protected CancellationTokenSource LinkToken(CancellationToken cancellationToken) => _tokenSource.LinkToken(cancellationToken);

        protected Task<IDbDataParameter> CreateParameterAsync(string name, object? value, CancellationToken cancellationToken) =>
            Task.FromResult(_dataStore.CreateParameter(name, value));

        protected Task<IDbDataParameter> CreateParameterAsync(string name, object? value, DbType dbType, CancellationToken cancellationToken)
        {
            var parameter = _dataStore.CreateParameter(name, value);
            parameter.DbType = dbType;
            return Task.FromResult(parameter);
        }

        protected Task<IDbDataParameter[]> CreateParametersAsync(IEnumerable<string> names, CancellationToken cancellationToken) =>
            Task.FromResult(names.Select(name => _dataStore.CreateParameter(name, null)).ToArray());

        /// <summary>Keeps the client applications in the store's KnownApplications table.</summary>
        protected async Task AddKnownAppsAsync(IEnumerable<ClientApplication> applications, CancellationToken cancellationToken)
        {
            ColumnInfo[] columns = [new("ClientAppId", typeof(Guid), ColumnConstraint.PrimaryKeyNotNull), new("Name", typeof(string), ColumnConstraint.NotNull)];
            var table = await _dataStore.CreateTableAsync("KnownApplications", new VersionInfo(0, 0, 0, 1), columns, CreationDisposition.CreateIfDoesNotExist, cancellationToken);
            await table.AddIndexAsync([_dataStore.CreateParameter("ClientAppId", null)], UniqueIndexBehavior.Replace, cancellationToken);
            foreach (var application in applications)
            {
                await table.CreateRecordAsync([_dataStore.CreateParameter("ClientAppId", application.ClientAppId), _dataStore.CreateParameter("Name", application.Name)], cancellationToken);
            }
        }

        /// <summary>Delivers the items to each datatype streamer the host subscribed.</summary>
        protected Task StreamDataAsync(DatatypeId datatypeId, IEnumerable<(ItemId, IEnumerable<IDatatypeItem>)> items, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_streamers)
            {
                _streamers.ForEach(streamer => streamer.OnNext((datatypeId, items)));
            }
            return Task.CompletedTask;
        }

        public IDisposable Subscribe(IObserver<(DatatypeId DatatypeId, IEnumerable<(ItemId ItemId, IEnumerable<IDatatypeItem> Items)> Items)> observer)
        {
            lock (_streamers)
            {
                _streamers.Add(observer);
            }
            return new Disposable(() =>
            {
                lock (_streamers)
                {
                    _streamers.Remove(observer);
                }
            });
        }
    }
}
