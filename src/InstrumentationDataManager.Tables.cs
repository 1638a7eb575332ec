/*
 * Creates the instrumentation tables, and writes, reads and prunes their rows.
 * CreateInstrumentationTablesAsync assigns the table fields that the other helpers use, and it
 * indexes the table that pairs client app IDs with result row IDs. AddRecordsAsync stores results
 * in InstrumentationResults. SaveRequestingAppIdsAsync then finds each stored row by collection
 * and item ID and links client app IDs to it. PeriodicCleanupAsync deletes expired requests and
 * old results in parallel, and the SMI policy helpers refill the policy table from the current
 * effective policy.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Common.Attributes;
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;
using System.Collections.Generic;
using System.Threading;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.Utilities.BaseClasses;
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;
using Torritix.GalveVex.Sdk.Exceptions.DataManager;
using Torritix.GalveVex.Analytics;
using Torritix.GalveVex.Common.Utilities;
using Torritix.GalveVex.Common.Utilities.Helpers;
using Torritix.GalveVex.Instrumentation;

namespace Torritix.GalveVex.DataManager;

public sealed partial class InstrumentationDataManager : BaseDataManager, IDataManager, IPrivateDataStreamingSupport
{
    protected override async Task PeriodicCleanupAsync(CancellationToken cancellationToken)
    {
        using var cts = _tokenSource.LinkToken(cancellationToken);
        var ct = cts.Token;
        // Cleanup starts only after initialization has completed, or stops if the linked token
        // cancels first.
        await WaitForInitializationCompleteAsync(ct);
        _log.Trace("PeriodicCleanupAsync from InstrumentationDataManager.");
        // One cutoff is computed before both deletions so they share the same instant. With a
        // retention of seven days, rows at or before exactly seven days ago are removed.
        var expiryDateTime = DateTimeOffset.UtcNow.Subtract(_retentionDuration);
        // A failure in either deletion, cancellation included, is logged and swallowed. Awaiting
        // WhenAll rethrows only the first exception held by the combined task.
        try
        {
            //  Use Task.WhenAll here to allow the operations to run in parallel.
            await Task.WhenAll(new List<Task>
            {
                Task.Run(() => RemoveExpiredRequestsAsync(expiryDateTime, ct), ct),
                Task.Run(() => RemoveOldResultsAsync(expiryDateTime, ct), ct)
            });
        }
        catch (Exception ex)
        {
            _log.Error("PeriodicCleanupAsync failed").Debug(ex);
        }
    }

    public event EventHandler<InitializationStateEventArgs> InitializationStateNotification;

    /// <summary>
    /// Reports the state held by notification support, the same object whose WaitForStartAsync
    /// gates the readers.
    /// </summary>
    public async ValueTask<InitializationState> GetCurrentInitializationStateAsync()
    {
        return await _notificationSupport.GetCurrentInitializationStateAsync();
    }
    
    private async Task RemoveExpiredRequestsAsync(DateTimeOffset expiryDateTime, CancellationToken ct)
    {
        // Requests are selected by their Expires column, so a request is removed once it expired
        // at or before the cutoff. The count is logged even when it is zero.
        var rowsAffected = await _scheduleRequests.DeleteRecordAsync(await CreateParameterAsync("Expires", expiryDateTime, ct), "<=", null, null, null, ct);
        _log.Debug($"Removed {rowsAffected} request(s) created before or on {expiryDateTime}");
    }
    
    private async Task RemoveOldResultsAsync(DateTimeOffset expiryDateTime, CancellationToken ct)
    {
        // Results are selected by their collection Timestamp, and the count is logged only when at
        // least one row was removed.
        var rowsAffected = await _instrumentationResults.DeleteRecordAsync(await CreateParameterAsync("Timestamp", expiryDateTime, ct), "<=", null, null, null, ct);
        if (rowsAffected > 0)
        {
            _log.Debug($"Removed {rowsAffected} result(s) created before or on {expiryDateTime}");
        }
    }
    
    private async Task<int> AddRecordsAsync(DatatypeId datatypeId, IEnumerable<ICollectionDatatypeItem> items, CancellationToken ct)
    {
        var rowsAffected = 0;
        // The DatatypeId parameter is created once and placed in every item's parameter list.
        var paramDatatypeId = await CreateParameterAsync("DatatypeId", datatypeId, ct);
        foreach (var item in items)
        {
            // TimeZoneOffset is stored beside Timestamp so GetTimestampWithOffsetAsync can later
            // show the time at its collection offset. Interval is created with DbType.Time and may
            // be null, matching the nullable column.
            var parameters = new List<IDbDataParameter>
            {
                paramDatatypeId,
                await CreateParameterAsync("ItemId", item.ItemId, ct),
                await CreateParameterAsync("Timestamp", item.Timestamp, ct),
                await CreateParameterAsync("TimeZoneOffset", item.Timestamp.Offset, ct),
                await CreateParameterAsync("Value", item.SerializedBlob, ct),
                await CreateParameterAsync("Interval", item.Interval, DbType.Time, ct),
                await CreateParameterAsync("CollectionId", item.CollectionId, ct),
                await CreateParameterAsync("PluginId", item.PluginId, ct),
                await CreateParameterAsync("PluginVersion", item.PluginVersion, ct)
            };
            try
            {
                // Items are inserted one at a time and the affected counts are summed, so three
                // single-row inserts return 3.
                rowsAffected += await _instrumentationResults.CreateRecordAsync(parameters, ct);
            }
            catch (Exception ex)
            {
                // A failure stops the loop and is rethrown as DtpException, and this method does
                // not undo the inserts of earlier items.
                _log.Error($"Failed to create a record for datatypeId {datatypeId}").Debug(ex);
                throw new DtpException(ex);
            }
        }
        return rowsAffected;
    }

    private async Task SaveRequestingAppIdsAsync(IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> items, CancellationToken ct)
    {
        foreach (var item in items)
        {
            // The row is found by CollectionId and ItemId, so the results must already be stored.
            // If several rows match, the first one returned is used.
            var whereClauses = new[] //RowData for searching where clause to grab the ID
            {
                (await CreateParameterAsync("CollectionId", item.Item.CollectionId, ct), "="),
                (await CreateParameterAsync("ItemId", item.Item.ItemId, ct), "=")
            };
            
            using var instrumentationResults = await _instrumentationResults.ReadRecordAsync(whereClauses, "AND", ct);
            var rowData = instrumentationResults.Tables[0].AsEnumerable().FirstOrDefault();
            // A missing row is logged and the item is skipped, so no app IDs are recorded for it.
            if (rowData is null)
            {
                _log.Error($"Failed to retrieve the row for a record we inserted: {item.Item.ItemId}, {item.Item.CollectionId}");
                continue;
            }
            var rowId = rowData.GetIntegerField("Id");
            foreach (var clientAppId in item.ClientAppIds)
            {
                var clientAppIdParam = await CreateParameterAsync("ClientAppId", clientAppId, ct);
                // The row Id is passed as Int64, matching the long InstrumentationResultsRowId
                // column.
                var rowIdParam = await CreateParameterAsync("InstrumentationResultsRowId", rowId, DbType.Int64, ct);
                IDbDataParameter[] parameters = [clientAppIdParam, rowIdParam];
                // Each app ID is a separate insert. Any count other than 1 throws
                // DataStoreException, and this method does not remove rows already written for
                // earlier app IDs or items.
                if (await _requestingAppIds.CreateRecordAsync(parameters, ct) != 1)
                {
                    throw new DataStoreException("Failed to store client and row!");
                }
            }
        }
    }
    
    private async Task<int> CreateCollectionRequestAsync(CollectionRequestData request, CancellationToken ct)
    {
        // Expires is written here, and both LoadCollectionRequestsAsync and the periodic cleanup
        // filter on it.
        IDbDataParameter[] requestData =
        [
            await CreateParameterAsync("ClientAppId", request.ClientAppId, ct),
            await CreateParameterAsync("DatatypeId", request.DatatypeId, ct),
            await CreateParameterAsync("ItemId", request.ItemId, ct),
            await CreateParameterAsync("RequestId", request.RequestId, ct),
            await CreateParameterAsync("Received", request.Received, ct),
            await CreateParameterAsync("Expires", request.Expires, ct),
            await CreateParameterAsync("Interval", request.Interval, ct),
            await CreateParameterAsync("Duration", request.Duration, ct)
        ];
        try
        {
            return await _scheduleRequests.CreateRecordAsync(requestData, ct);
        }
        catch (Exception ex)
        {
            // Failures are logged and rethrown as DtpException; on success the store's affected
            // count is returned.
            _log.Error($"Failed to create a record for request {request.RequestId}").Debug(ex);
            throw new DtpException(ex);
        }
    }
    
    private async Task CreateInstrumentationTablesAsync(CancellationToken ct)
    {
        var creationDisposition = CreationDisposition.CreateIfDoesNotExist;

        using var _ = new Disposable(() => _log.Trace("Created instrumentation tables"));

        _log.Trace("Creating instrumentation tables");

        ColumnInfo[] datatypeColumns =
        [
            new("DatatypeId", typeof(Guid), ColumnConstraint.PrimaryKeyNotNull),
            new("Name", typeof(string), ColumnConstraint.NotNull),
            new("Version", typeof(Version), ColumnConstraint.NotNull),
            new("State", typeof(int), ColumnConstraint.NotNull)
        ];
        _datatypes = await _dataStore.CreateTableAsync("InstrumentationDatatypes", new VersionInfo(0, 0, 0, 4), datatypeColumns, creationDisposition, ct);
        
        ColumnInfo[] requestColumns =
        [
            new("RequestId", typeof(Guid), ColumnConstraint.PrimaryKeyNotNull),
            new("ClientAppId", typeof(Guid), ColumnConstraint.NotNull),
            new("DatatypeId", typeof(Guid), ColumnConstraint.NotNull),
            new("ItemId", typeof(string), ColumnConstraint.Null),
            new("Received", typeof(DateTimeOffset), ColumnConstraint.NotNull),
            new("Expires", typeof(DateTimeOffset), ColumnConstraint.NotNull),
            new("Interval", typeof(TimeSpan), ColumnConstraint.NotNull),
            new("Duration", typeof(TimeSpan), ColumnConstraint.NotNull)
        ];
        _scheduleRequests = await _dataStore.CreateTableAsync("ScheduleRequests", new VersionInfo(0, 0, 0, 4), requestColumns, creationDisposition, ct);

        // Id is the long primary key read back by GetReaderResultsAsync and
        // SaveRequestingAppIdsAsync. ItemId, Value and Interval may be null, while in
        // ScheduleRequests Interval and Duration may not.
        ColumnInfo[] instrumentationResultsColumns =
        [
            new("Id", typeof(long), ColumnConstraint.PrimaryKeyNotNull),
            new("DatatypeId", typeof(Guid), ColumnConstraint.NotNull),
            new("ItemId", typeof(string), ColumnConstraint.Null),
            new("Value", typeof(byte[]), ColumnConstraint.Null),
            new("Timestamp", typeof(DateTimeOffset), ColumnConstraint.NotNull),
            new("TimeZoneOffset", typeof(TimeSpan), ColumnConstraint.NotNull),
            new ("Interval", typeof(TimeSpan), ColumnConstraint.Null),
            new ("CollectionId", typeof(Guid), ColumnConstraint.NotNull),
            new ("PluginId", typeof(Guid), ColumnConstraint.NotNull),
            new ("PluginVersion", typeof(string), ColumnConstraint.NotNull),
        ];
        _instrumentationResults = await _dataStore.CreateTableAsync("InstrumentationResults", new VersionInfo(0, 0, 0, 9), instrumentationResultsColumns, creationDisposition, ct);

        // Each row links one client app ID to one InstrumentationResults Id.
        // SaveRequestingAppIdsAsync writes these rows, and RetrieveSavedCollectionDataAsync joins
        // on them.
        ColumnInfo[] reqIdsColumns =
        [
            new("ClientAppId", typeof(Guid), ColumnConstraint.NotNull),
            new("InstrumentationResultsRowId", typeof(long), ColumnConstraint.NotNull)
        ];
        _requestingAppIds = await _dataStore.CreateTableAsync("InstrumentationRequestingAppIds", new VersionInfo(0, 0, 0, 1), reqIdsColumns, creationDisposition, ct);
        var clientAppIdsParams = await CreateParameterAsync("ClientAppId", null, DbType.AnsiString, ct);
        var rowIdParams = await CreateParameterAsync("InstrumentationResultsRowId", null, DbType.AnsiString, ct);
        IDbDataParameter[] parameters = [clientAppIdsParams, rowIdParams];
        
        // The index is added through the table object returned above, so it can only follow the
        // table's creation. It covers ClientAppId and InstrumentationResultsRowId with
        // UniqueIndexBehavior.Replace.
        await _requestingAppIds.AddIndexAsync(parameters, UniqueIndexBehavior.Replace, ct);

        // Configuration profiles get their storage through this helper, and
        // AddConfigurationProfilesAsync writes through the object it returns.
        _configurationProfiles = await ConfigurationProfileDataManagerHelper.CreateAsync(_dataStore, _log, "Instrumentation", ct);

        // Every column is a non-null string. SaveCollectionSmiPoliciesAsync writes one row per
        // platform, action and BIOS version.
        ColumnInfo[] collectionSmiPoliciesColumns =
        [
            new("TimeStamp", typeof(string), ColumnConstraint.NotNull),
            new("Version", typeof(string), ColumnConstraint.NotNull),
            new("Model", typeof(string), ColumnConstraint.NotNull),
            new("SmiAction", typeof(string), ColumnConstraint.NotNull),
            new("BiosVersion", typeof(string), ColumnConstraint.NotNull)
        ];
        _collectionSmiPolicies = await _dataStore.CreateTableAsync("CollectionSmiPolicies", new VersionInfo(0, 0, 0, 4), collectionSmiPoliciesColumns, creationDisposition, ct);
    }

    private async Task AddConfigurationProfilesAsync(List<ConfigurationProfile> configProfiles, CancellationToken ct)
    {
        // Goes through the helper created in CreateInstrumentationTablesAsync, so that method must
        // have run first.
        await _configurationProfiles.AddConfigurationProfilesAsync(configProfiles, ct);
    }


    private async Task PopulateCollectionSmiPoliciesTableAsync(CancellationToken ct)
    {
        try
        {
            // The effective policy is fetched before the delete, so a failure in the fetch happens
            // before any row is removed.
            var effectivePolicy = await GetEffectiveSmiPolicyAsync(ct);
            // The delete is given null filter arguments and runs before any new row is written.
            await _collectionSmiPolicies.DeleteRecordAsync(null, null, ct);
            await SaveCollectionSmiPoliciesAsync(effectivePolicy, ct);
            _log.Trace($"{nameof(PopulateCollectionSmiPoliciesTableAsync)}: Saved the collection policies to the database");
        }
        catch (Exception ex)
        {
            // Any exception from the fetch, the delete or the save is logged and not rethrown, so
            // the caller sees no failure.
            _log.Error("Failure during updating SMI policies").Debug(ex);
        }
    }

    // This method throws exceptions
    private async Task SaveCollectionSmiPoliciesAsync(CollectionSmiPolicies collectionSmiPolicies, CancellationToken ct)
    {
        // A null policy, a null platform list or an empty one all return here, before the token is
        // linked, and write nothing.
        if (collectionSmiPolicies?.PlatformsList?.Count is null or 0)
        {
            return;
        }
        using var cts = LinkToken(ct);
        ct = cts.Token;

        foreach (var platform in collectionSmiPolicies.PlatformsList)
        {
            _log.Trace("Saving collection SMI actions for " + platform.Model);
            foreach (var smiAction in platform.SmiActions)
            {
                if (!smiAction.BiosVersions.Any())
                {
                    // An action with no BIOS versions is stored once with "*" as its version, and
                    // this assignment changes the caller's policy object.
                    smiAction.BiosVersions = ["*"];
                }

                foreach (var biosVersion in smiAction.BiosVersions)
                {
                    // TimeStamp and Version come from the policy as a whole, so every row written
                    // by one call shares them.
                    IDbDataParameter[] parameters =
                    [
                        await CreateParameterAsync("TimeStamp", collectionSmiPolicies.TimeStamp, ct),
                        await CreateParameterAsync("Version", collectionSmiPolicies.Version, ct),
                        await CreateParameterAsync("Model", platform.Model, ct),
                        await CreateParameterAsync("SmiAction", smiAction.Action.ToString(), ct),
                        await CreateParameterAsync("BiosVersion", biosVersion, ct)
                    ];
                    // A count other than 1 is only logged as a failure, and the loop continues
                    // with the next BIOS version.
                    var success = await _collectionSmiPolicies.CreateRecordAsync(parameters, ct) == 1;
                    _log.Debug($"{(success ? "Success" : "Failure")} saving SMI policy for {platform.Model}, BIOS {biosVersion}: {smiAction.Action}");
                }
            }
        }
    }
}
