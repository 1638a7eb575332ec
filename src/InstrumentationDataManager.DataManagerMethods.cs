/*
 * Implements the data-manager operations of InstrumentationDataManager over its tables: collection
 * requests, collection results, client-to-result links, datatype states, configuration profiles
 * and SMI policies. Most public methods follow the same pattern. They link the caller's token with
 * LinkToken, await _notificationSupport.WaitForStartAsync, build parameters with
 * CreateParameterAsync and then read, write or delete table records. Saving collection data writes
 * the result records first, then the requesting client links, then hands the items to private
 * observers and streaming without awaiting that work. Private streaming uses two maps that must
 * stay in step: datatype to observer list, and subscription id to its datatype and observer.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Runtime.CompilerServices;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.Stream;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.GalveVex.Analytics;
using Torritix.GalveVex.Analytics.Common;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Common.Attributes;
using Torritix.GalveVex.Common.CommonPluginDataLayer;
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.Common.Utilities;
using Torritix.GalveVex.Common.Utilities.Helpers;
using Torritix.GalveVex.Common.Utilities.Security;
using Torritix.GalveVex.DataManager.Interfaces;
using Torritix.GalveVex.DataManager.Queries;
using Torritix.GalveVex.Instrumentation;
using Torritix.GalveVex.Instrumentation.DatatypeStreamer;
using Torritix.GalveVex.Metadata;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.GalveVex.Sdk.Common.Utilities.BaseClasses;
using Torritix.GalveVex.Sdk.Common.Utilities.Datatype;
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions.PluginInterfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;
using Torritix.GalveVex.Sdk.Exceptions.DataManager;
using Newtonsoft.Json;

namespace Torritix.GalveVex.DataManager;

public sealed partial class InstrumentationDataManager : BaseDataManager, IPrivateDataStreamingSupport
{
	/// <inheritdoc />
	public async Task RemoveCollectionRequestsAsync(DatatypeId datatypeId, ClientAppId clientAppId, ItemId itemId, CancellationToken cancellationToken)
	{
		// The linked source is disposed when the method ends. Its token, not the caller's, is
		// passed to every call that follows.
		using var cts = LinkToken(cancellationToken);
		var ct = cts.Token;
		// Nothing touches the tables until the plug-in has started.
		await _notificationSupport.WaitForStartAsync(ct);
		_log.Trace($"{nameof(RemoveCollectionRequestsAsync)}: Removing request by client {clientAppId}");
		var paramClientAppId = await CreateParameterAsync(ScheduleRequestsQuery.ClientAppIdFieldName, clientAppId, ct);
		var conditionParameters = new List<IDbDataParameter>();
		// A null datatype adds no datatype condition, so every request of this client matching the
		// item condition is removed.
		if (datatypeId != null)
		{
			conditionParameters.Add(await CreateParameterAsync(ScheduleRequestsQuery.DatatypeIdFieldName, datatypeId, ct));
		}
		// A non-specific id such as ItemId.All adds no item condition, so requests for all items
		// are removed.
		if (itemId.IsSpecific)
		{
			conditionParameters.Add(await CreateParameterAsync(ScheduleRequestsQuery.ItemIdFieldName, itemId, ct));
		}
		// Rows are matched on client id equality and, when extra conditions exist, on each of them
		// with equality, joined by AND. Null is passed when there are no extra conditions.
		var removed = await _scheduleRequests.DeleteRecordAsync(paramClientAppId, SqlOperator.COMPARISON_EQUAL_TO, 
			conditionParameters.Any() ? conditionParameters.ToArray() : null,
			SqlOperator.COMPARISON_EQUAL_TO, SqlOperator.LOGIC_AND, ct);
		// Removing nothing is an error: it is logged without ids at Error level, with the detailed
		// message at Debug level, and NoRecordsDeletedException is thrown to the caller.
		if (removed == 0)
		{
			var message = $"Cannot remove {clientAppId} client request as it doesn't exist for datatype {datatypeId}";
			_log.Error($"Cannot remove client request as it doesn't exist").Debug(message);
			throw new NoRecordsDeletedException(message);
		}
		var logMessage = $"Removed {removed} client {clientAppId} requests for datatype {datatypeId}";
		// Exactly one removed row is the expected case and is logged as Info. Any larger count,
		// for example 3 rows when the datatype is null, is logged as Warning, but the rows stay
		// deleted.
		if (removed == 1)
		{
			_log.Info(logMessage);
		}
		else
		{
			_log.Warning(logMessage);
		}
	}

	/// <inheritdoc />
	public IAsyncEnumerable<ICollectionDatatypeItem> RetrieveSavedCollectionDataAsync(DatatypeId datatypeId,
		ItemId itemId, DateTimeOffset from, DateTimeOffset to,
		CancellationToken cancellationToken)
	{
		// The row ids paired with each item are dropped and only the items are returned.
		return RetrieveSavedCollectionDataWithIdsAsync(datatypeId, itemId, from, to, cancellationToken).Select(x => x.Item2);
	}

	/// <inheritdoc />
	public async IAsyncEnumerable<long> RetrieveCollectionDataIdsAsync(DatatypeId datatypeId, IEnumerable<ICollectionDatatypeItem> items,
		[EnumeratorCancellation] CancellationToken cancellationToken)
	{
		using var cts = LinkToken(cancellationToken);
		var ct = cts.Token;
		await _notificationSupport.WaitForStartAsync(ct);
		var paramDatatypeId = await CreateParameterAsync(CollectionQuery.DatatypeIdFieldName, datatypeId, ct);
		// These two parameters are created once with null values and reused for every item. Their
		// Value is overwritten at the start of each loop pass.
		var paramOn = await CreateParameterAsync(CollectionQuery.OnFieldName, null, ct);
		var paramItemId = await CreateParameterAsync(CollectionQuery.ItemIdFieldName, null, ct);
		var qryColumns = await CreateParametersAsync([CollectionQuery.IdFieldName], ct);
		foreach (var it in items)
		{
			paramOn.Value = it.On.UtcDateTime;
			// The item id is used only when it is specific and belongs to the requested datatype.
			// Otherwise the value is null and the item condition becomes IS NULL.
			paramItemId.Value = (it.Id.IsSpecific && it.Id.DatatypeId.Equals(datatypeId)) ? it.Id : null;
			// Parameters and operators are matched by position. The operator entry for the item
			// column switches between equality and IS NULL with the value set just above.
			using var rows = await _instrumentationResults.ReadRecordAsync(qryColumns,
				new[] { paramDatatypeId, paramOn, paramItemId, paramDatatypeId, paramOn },
				new[]
				{
					SqlOperator.COMPARISON_EQUAL_TO, SqlOperator.COMPARISON_EQUAL_TO,
					paramItemId.Value != null
						? SqlOperator.COMPARISON_EQUAL_TO
						: $"{SqlOperator.COMPARISON_IS_OPERAND} NULL", CollectionQuery.CompletenessFieldName, $"{SqlOperator.COMPARISON_IS_OPERAND} NULL",
					SqlOperator.LOGIC_AND, SqlOperator.LOGIC_AND, SqlOperator.LOGIC_AND, SqlOperator.LOGIC_OR
				}, ct);
			// A missing row for one item is logged and skipped. Enumeration goes on with the next
			// item instead of failing.
			if (rows.Tables[0].Rows.Count == 0)
			{
				_log.Error($"Collection data for datatype {datatypeId} relative to {it.Id} has not been found");
				continue;
			}
			// Several matching rows are reported as a warning, but every one of their ids is still
			// yielded.
			if (rows.Tables[0].Rows.Count > 1)
			{
				_log.Warning(
					$"More than one collection data table entry for datatype {datatypeId} relative to {it.Id} has been found: {rows.Tables[0].Rows.Count} (all managed)");
			}
			foreach (DataRow row in rows.Tables[0].AsEnumerable())
			{
				yield return row.GetIntegerField(CollectionQuery.IdFieldName);
			}
		}
	}

	/// <inheritdoc />
	public IAsyncEnumerable<ICollectionDatatypeItem> RetrievePeriodicCollectionDataAsync(DatatypeId datatypeId, ItemId itemId,
		DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
	{
		// Only items with an interval greater than zero are kept. Items with a zero or negative
		// interval are dropped.
		return RetrieveSavedCollectionDataWithIdsAsync(datatypeId, itemId, from, to, cancellationToken)
			.Where(o => o.Item2.Interval > TimeSpan.Zero)
			.Select(o => o.Item2);
	}

	/// <inheritdoc />
	public async Task SaveCollectionDatatypeAsync(DatatypeId datatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> itemAndAppIdCollection, CollectionReason reason, CancellationToken cancellationToken)
	{
		// An empty collection returns at once without waiting for start. The sequence is
		// enumerated several times below, so a lazily built sequence is evaluated again each time.
		if (!itemAndAppIdCollection.Any())
		{
			_log.Error("SaveCollectionDatatypeAsync - empty item collection");
			return;
		}
		_log.Trace($"{nameof(SaveCollectionDatatypeAsync)}: Saving {itemAndAppIdCollection.Count()} {datatypeId} Collection datatype item(s).");
		using var cts = LinkToken(cancellationToken);
		var ct = cts.Token;
		await _notificationSupport.WaitForStartAsync(ct);
		// The result records are written before the client links are saved.
		await AddRecordsAsync(datatypeId, itemAndAppIdCollection.Select(x => x.Item), ct);
		await SaveRequestingAppIdsAsync(itemAndAppIdCollection, ct);
		// Neither task returned by these two calls is awaited. The method can therefore complete
		// before observers or streams receive the items, and failures in them do not reach this
		// caller.
		SaveCollectionDatatypeAsPrivateAsync(datatypeId, itemAndAppIdCollection, ct);
		StreamCollectionDatatypeAsync(datatypeId, itemAndAppIdCollection, ct);
	}

	/// <inheritdoc />
	public async Task UpdateCollectionWithClientAppIdAsync(IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> items, CancellationToken cancellationToken)
	{
		// This method neither links the token nor waits for start. An item whose record cannot be
		// found is logged and skipped, and the remaining items are still processed.
		foreach (var itemAndAppIds in items)
		{
			var recordKey = await GetRecordKeyAsync(itemAndAppIds.Item, cancellationToken);
			if (!recordKey.found)
			{
				_log.Error($"Could not update a record with client app id - Record 'not found' from {itemAndAppIds.Item.Id} and {itemAndAppIds.Item.On}");
				continue;
			}
			await UpdateRecordWithClientAppIdsAsync(recordKey.key, itemAndAppIds, cancellationToken);
		}
	}

	/// <summary>
	/// Looks up the record by item id and timestamp joined by AND and takes only the first row. It
	/// returns (false, 0) when no row matches.
	/// </summary>
	private async Task<(bool found, long key)> GetRecordKeyAsync(ICollectionDatatypeItem item, CancellationToken ct)
	{
		using var rows = await _instrumentationResults.ReadRecordAsync([
			(await CreateParameterAsync(CollectionQuery.ItemIdFieldName, item.ItemId, ct), SqlOperator.COMPARISON_EQUAL_TO),
			(await CreateParameterAsync(CollectionQuery.OnFieldName, item.Timestamp, ct), SqlOperator.COMPARISON_EQUAL_TO)
		], SqlOperator.LOGIC_AND, ct);
		var row = rows.Tables[0].AsEnumerable().FirstOrDefault();
		return row is null ? (false, 0) : (true, row.GetIntegerField(CollectionQuery.IdFieldName));
	}

	/// <summary>
	/// Adds one link row per client app id, each pointing at the collection row key, which is
	/// stored as Int64.
	/// </summary>
	private async Task UpdateRecordWithClientAppIdsAsync(long key, ItemAndAppIds<ICollectionDatatypeItem> itemAndAppIds, CancellationToken ct)
	{
		foreach (var clientAppId in itemAndAppIds.ClientAppIds)
		{
			await _requestingAppIds.CreateRecordAsync([
				await CreateParameterAsync(RequestingAppsQuery.ClientAppIdFieldName, clientAppId, ct),
				await CreateParameterAsync(RequestingAppsQuery.CollectionIdFieldName, key, DbType.Int64, ct)
			], ct);
		}
	}

	/// <inheritdoc />
	public async Task SaveCollectionRequestAsync(CollectionRequestData request, CancellationToken cancellationToken)
	{
		using var cts = LinkToken(cancellationToken);
		var ct = cts.Token;
		await _notificationSupport.WaitForStartAsync(ct);
		_log.Trace($"{nameof(SaveCollectionRequestAsync)}: Saving collection request {request.RequestId} from client {request.ClientAppId}...");
		_log.Trace($"{nameof(SaveCollectionRequestAsync)}: Request received: {JsonConvert.SerializeObject(request, Formatting.Indented)}");
		await CreateCollectionRequestAsync(request, ct);
	}

	/// <summary>
	/// Callers pass an already linked token. The start wait is repeated here before the insert.
	/// </summary>
	private async Task SaveDatatypeStateAsync(DatatypeId datatypeId, string name, Version version, DatatypeState datatypeState, CancellationToken ct)
	{
		await _notificationSupport.WaitForStartAsync(ct);
		IDbDataParameter[] args =
		[
			await CreateParameterAsync(DatatypeQuery.DatatypeIdFieldName, datatypeId, ct),
			await CreateParameterAsync(DatatypeQuery.NameFieldName, name, ct),
			await CreateParameterAsync(DatatypeQuery.VersionFieldName, version, ct),
			await CreateParameterAsync(DatatypeQuery.StateFieldName, (int)datatypeState, DbType.Int32, ct)
		];
		// Any failure of the insert is logged and rethrown wrapped in a DtpException.
		try
		{
			await _datatypes.CreateRecordAsync(args, ct);
		}
		catch (Exception exception)
		{
			_log.Error($"Failed to save state for datatypeId {datatypeId}").Debug(exception);
			throw new DtpException(exception);
		}
		_log.Trace($"Datatype State for {datatypeId} set to {datatypeState}");
	}
	
	/// <inheritdoc />
	public async Task SaveIfNotFoundDatatypeStateAsync(DatatypeId datatypeId, string name, Version version, DatatypeState datatypeState, CancellationToken cancellationToken)
	{
		using var cts = LinkToken(cancellationToken);
		var ct = cts.Token;
		await _notificationSupport.WaitForStartAsync(ct);
		using var result = await _datatypes.ReadRecordAsync([(await CreateParameterAsync(DatatypeQuery.DatatypeIdFieldName, datatypeId, ct), SqlOperator.COMPARISON_EQUAL_TO)], null, ct);
		var table = result.Tables[0];
		var count = table.Rows.Count;
		// Exactly one row keeps the stored state and ignores the supplied one. No row inserts the
		// supplied state. Two or more rows throw DataStoreException.
		switch (count)
		{
			case 1:
				_log.Verbose($"DatatypeId {datatypeId} has default state: {(DatatypeState)table.AsEnumerable().First().GetIntegerField(DatatypeQuery.StateFieldName)}");
				return;
			case 0:
				await SaveDatatypeStateAsync(datatypeId, name, version, datatypeState, ct);
				_log.Debug($"Datatype {datatypeId} with state {datatypeState} saved");
				return;
			default:
				throw new DataStoreException($"An unexpected number of rows ({count}) correspond to datatypeId {datatypeId}");
		}
	}

	/// <inheritdoc />
	public async Task<bool> UpdateDatatypeStateAsync(DatatypeId datatypeId, DatatypeState datatypeState, CancellationToken cancellationToken)
	{
		using var cts = LinkToken(cancellationToken);
		var ct = cts.Token;
		await _notificationSupport.WaitForStartAsync(ct);
		var paramDatatypeId = await CreateParameterAsync(DatatypeQuery.DatatypeIdFieldName, datatypeId, ct);
		IDbDataParameter[] values =
		[
			await CreateParameterAsync(DatatypeQuery.StateFieldName, (int)datatypeState, DbType.Int32, ct)
		];
		// Success means exactly one updated row. Zero rows returns false, and two rows log a
		// warning and also return false.
		var rowCount = await _datatypes.UpdateRecordAsync(paramDatatypeId, values, ct);
		if (rowCount > 1)
		{
			_log.Warning($"Updated more than one datatype with id {datatypeId}");
		}
		return rowCount == 1;
	}

	/// <inheritdoc />
	public async Task<ProfileState> GetProfileStateAsync(ProfileId profileId, CancellationToken cancellationToken)
	{
		using var cts = LinkToken(cancellationToken);
		var ct = cts.Token;
		await _notificationSupport.WaitForStartAsync(ct);
		return await _configurationProfiles.GetProfileStateAsync(profileId, ct);
	}

	/// <inheritdoc />
	public async Task<bool> UpdateConfigurationProfileStateAsync(ProfileId configurationProfileId, ProfileState profileState, CancellationToken cancellationToken)
	{
		using var cts = LinkToken(cancellationToken);
		var ct = cts.Token;
		await _notificationSupport.WaitForStartAsync(ct);
		return await _configurationProfiles.UpdateConfigurationProfileStateAsync(configurationProfileId, profileState, ct);
	}

	/// <inheritdoc />
	public async Task<List<IConfigurationProfile>> LoadConfigurationProfilesAsync(CancellationToken cancellationToken)
	{
		using var cts = LinkToken(cancellationToken);
		var ct = cts.Token;
		await _notificationSupport.WaitForStartAsync(ct);
		return await _configurationProfiles.LoadConfigurationProfilesAsync(ct);
	}

	/// <inheritdoc />
	public async ValueTask<SmiAction> GetSmiActionAsync(string modelName, string biosVersion, CancellationToken cancellationToken)
	{
		// Starting from None lets both the catch block and the finally block report None when
		// anything fails before a result is assigned.
		SmiAction smiAction = SmiAction.None;
		try
		{
			using var cts = LinkToken(cancellationToken);
			var ct = cts.Token;
			await _notificationSupport.WaitForStartAsync(ct);
			// Version.Parse throws on a string such as "abc". That exception, and a cancellation,
			// are caught below, so the method returns None instead of throwing.
			smiAction = await GetSmiActionAsync(modelName, Version.Parse(biosVersion), ct);
			return smiAction;
		}
		catch (Exception ex)
		{
			_log.Error($"Error retrieving the SMI action for {modelName}: {ex}").Debug(ex);
			return smiAction;
		}
		finally
		{
			// Runs on both the success path and the failure path, so every call logs its final
			// action.
			_log.Trace($"Model {modelName} has {(smiAction == SmiAction.None ? "no" : "an")} SMI restriction ({smiAction})");
		}
	}

	/// <inheritdoc />
	public async IAsyncEnumerable<ICollectionDatatypeItem> RetrieveSavedCollectionDataForClientAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset from, DateTimeOffset to, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		// Works in two steps. First it reads the link rows for the client, the datatype, the
		// optional item and the time window. Then, for each link row, it reads the collection row
		// by its key and deserializes it.
		using var cts = LinkToken(cancellationToken);
		var ct = cts.Token;
		await _notificationSupport.WaitForStartAsync(ct);
		var args = new List<(IDbDataParameter, string)>
		{
			(await CreateParameterAsync(RequestingAppsQuery.ClientAppIdFieldName, clientAppId, ct), SqlOperator.COMPARISON_EQUAL_TO),
			(await CreateParameterAsync(CollectionQuery.DatatypeIdFieldName, datatypeId, ct), SqlOperator.COMPARISON_EQUAL_TO)
		};
		// A null or non-specific item id adds no item condition.
		if (itemId != null && itemId.IsSpecific)
		{
			args.Add((await CreateParameterAsync(CollectionQuery.ItemIdFieldName, itemId, ct), SqlOperator.COMPARISON_EQUAL_TO));
		}
		// The window includes from and excludes to. For example, with from at 10:00 and to at
		// 10:05, an entry at 10:05 is left out.
		args.Add((await CreateParameterAsync(CollectionQuery.OnFieldName, from, ct), ">="));
		args.Add((await CreateParameterAsync(CollectionQuery.OnFieldName, to, ct), "<"));
		using var rows = await _requestingAppIds.ReadRecordAsync(args, null, ct);
		await foreach (DataRow row in rows.Tables[0].AsEnumerable().ToAsyncEnumerable().WithCancellation(cancellationToken))
		{
			var key = row.GetIntegerField(RequestingAppsQuery.CollectionIdFieldName);
			args = new List<(IDbDataParameter, string)>
			{
				(await CreateParameterAsync(CollectionQuery.IdFieldName, key, ct), SqlOperator.COMPARISON_EQUAL_TO)
			};
			using var collectionRows = await _instrumentationResults.ReadRecordAsync(args, null, ct);
			
			var serializerV1 = new CollectionDatatypeSerializer.CollectionDatatypeV1Serializer();
			var serializerV2 = new CollectionDatatypeSerializer.CollectionDatatypeV2Serializer();

			foreach (DataRow collectionRow in collectionRows.Tables[0].AsEnumerable())
			{
				// Each row's stored version number and completeness are passed to the deserializer
				// together with the datatype.
				var version = collectionRow.GetIntegerField(CollectionQuery.VersionFieldName);
				var completeness = (CollectionCompleteness)collectionRow.GetIntegerField(CollectionQuery.CompletenessFieldName);
				using var ms = collectionRow.GetStreamField(CollectionQuery.CollectionStreamFieldName);
				var item = CollectionDatatypeSerializer.Serializer(serializerV1, serializerV2).Deserialize(datatypeId, version, ms, completeness);
				// Final completeness maps to a single Success entry. Any other completeness maps
				// to a single Partial entry.
				item.CompletenessStatus = completeness == CollectionCompleteness.Final
					? new List<CollectionResult> { CollectionResult.Success }
					: new List<CollectionResult> { CollectionResult.Partial };
				yield return item;
			}
		}
	}

	ValueTask<DatatypeSubscriptionId> IPrivateDataStreamingSupport.SubscribeToDatatypeAsync(DatatypeId datatypeId,
		IObserver<(DatatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>>)> observer, CancellationToken _)
	{
		// TryAdd creates an empty list only on the first subscription for the datatype. Later
		// subscribers are appended to the same list that SaveCollectionDatatypeAsPrivateAsync
		// iterates.
		_privateStreaming.TryAdd(datatypeId, []);
		_privateStreaming[datatypeId].Add(observer);
		// The new id maps back to its datatype and observer so that unsubscribing can find the
		// right list.
		var subscriptionId = GuidIdentifier<DatatypeSubscriptionId>.New();
		_privateStreamingSubscriptions.Add(subscriptionId, (datatypeId, observer));
		return ValueTask.FromResult(subscriptionId);
	}

	Task IPrivateDataStreamingSupport.UnsubscribeFromDatatypeAsync(DatatypeSubscriptionId subscriptionId, CancellationToken ct)
	{
		// An unknown id, or one that was already removed, throws InvalidOperationException.
		if (!_privateStreamingSubscriptions.Remove(subscriptionId, out var subscription))
		{
			throw new InvalidOperationException($"No subscription found for {subscriptionId}");
		}
		var (datatypeId, observer) = subscription;
		// Only this observer is removed. The datatype's list stays in the map even when it becomes
		// empty.
		_privateStreaming[datatypeId].Remove(observer);
		return Task.CompletedTask;
	}
}
