using System.Collections.Concurrent;
using System.Data;
using System.Reflection;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.GalveVex.Analytics;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Common.Attributes;
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.Common.Utilities;
using Torritix.GalveVex.DataManager.Interfaces.Utilities;
using Torritix.GalveVex.Instrumentation;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.Diagnostics;
using Torritix.GalveVex.Sdk.Common.Utilities.BaseClasses;
using Torritix.GalveVex.Sdk.Exceptions;
using Torritix.GalveVex.Sdk.Exceptions.DataManager;
using Newtonsoft.Json;
using Instrumentation.DataManager;
using IDataReader = Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager.IDataReader;

namespace Torritix.GalveVex.DataManager;

/// <summary>
/// <para>
/// DataTable documentation for instrumentation related tables.
/// </para>
/// <para>
/// # Data requests
/// 
/// Primary key: <c>Id</c>
/// 
/// When a client registers to receive data, a row will be created in this table. 
/// <c>Count</c> will track the number of on-going requests for a given device registration. 
/// For example, if the UI subscribes 3 times for battery-health on device D1, the row will look like
/// 
/// | Id | Client | DatatypeId | ItemId | Interval |      Expiry    | Count |   Type   |
/// | 20 |    UI  |   battery  |   D1   |   24h    | 23-08-2024:00h |   3   | data-req |
/// </para>
/// <para>
/// # Smi Action policies
/// 
/// Primary key:
/// - It is a one to many association with the data requests' "Count" columns. A single item can be the target for any collection with a localized SMI action triggered. 
/// 
/// When certain SMI Action is triggered by any data collection, the policies are registered in this table. Note that not each row in this table correspond to each collection type. 
/// For example, a get-cpu-temperature with SharedGpuUse set is a different type of collection, but both will be penalized when the SMI action is banned.
/// 
/// Formally speaking, potential duplicates (the same entry for the same datatypeId and itemId) are to be expected because a SMI can be "ban-it"  for binary U and "ignore" for version
/// U+1. However, on insertion or deletion, only the latest, most severe will prevail. This ordering is not persisted and is reset upon program initialization, re-calculated in real
/// time.
/// 
/// | Datatype_Id | Item_Id | Status | SMI_Action | Command | Value |
/// 
/// Table scheme is based on the <c>CollectionRequestRow</c> class:
/// 
/// The fields are as follows:
/// - DatatypeId: The datatype identifier. It shall match
/// - ItemId: The item identifier. Computed by the data collection routine when impacted by SMI Action.
/// - Status: String of the <c>SmiAction</c> enum
/// - SMI_Action: String of the <c>SmiAction</c> enum. Notice that Status and SMI_Action are ultimately redundant, but serve for administration/debugging purposes. 
/// - Command: The command that triggered the SMI. Support temporary ban list!
/// - Value: The value that triggered the SMI. Support temporary ban list!
/// </para>
/// <para>
/// # Data persistence
/// 
/// There's no dedicated table for this, as data retention and service access control are possible at the table level. Typically, the data manager will create a dedicated table on the
/// same database or separate database(s) to store the data. The DataTypes manager is responsible for the presence of the appropriate SQL schema not to be handled here. 
/// </para>
/// </summary>
public sealed partial class InstrumentationDataManager : BaseDataManager, IDataManager, IPrivateDataStreamingSupport
{
	/// <see cref="IDataManager.GetDataAsync{T}(DatatypeId, ItemId, DateTimeOffset, DateTimeOffset, CancellationToken)"/>
	private async Task<IDataReader> GetReaderAsync(DatatypeId datatypeId, ItemId itemId, DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
	{
		List<(IDbDataParameter, string)> parameters =
		[
			(await CreateParameterAsync("DatatypeId", datatypeId, ct), "="),
			(await CreateParameterAsync("Timestamp", from, ct), ">="),
			(await CreateParameterAsync("Timestamp", to, ct), "<=")
		];

		if (itemId.IsSpecific)
		{
			parameters.Add((await CreateParameterAsync("ItemId", itemId, ct), "="));
		}

		return await _instrumentationResults.ReadRecordStreamAsync(parameters, "AND", ct);
	}

	private static TimeSpan? ParseNullableInterval(string? s)
	{
		if (string.IsNullOrWhiteSpace(s)) return null;

		if (TimeSpan.TryParse(s, out TimeSpan ts))
		{
			return ts;
		}

		throw new FormatException($"Interval column");
	}

	private static byte[]? ParseByteArrayValue(object s)
	{
		return Convert.IsDBNull(s) ? null : (byte[]?)s;
	}

	/// <summary>
	/// Empty strings are converted to the reserved <c>All</c> ItemId.
	/// </summary>
	private static ItemId ItemIdFromString(string? itemId)
	{
		return 
			string.IsNullOrWhiteSpace(itemId) ? 
				ItemId.All : 
				new ItemId(itemId);
	}

	internal static ArgumentException ColumnParseException(string column)
	{
		return new ArgumentException($"Failed to parse column {column} while loading collection request");
	}

	internal static DataStoreException FieldParseException(string field)
	{
		return new DataStoreException($"Failed to parse collection request field \"{field}\"");
	}

	/// <summary>
	/// Subscribes to the initialization state changed, marking time of initialization. 
	/// </summary>
	private async Task InitializeDataCleanupAsync()
	{
		InitializationStateNotification += OnInitializationStateNotification;
		
		InitializationState state = await GetCurrentInitializationStateAsync();

		if (InitializationState.Initialized == state)
		{
			OnBaseInitialized(InitializationState.Initialized);
		}
	}

	private async Task PeriodicCollectionTableCleanup(DateTimeOffset expiryDateTime, CancellationToken ct)
	{
		await RemoveExpiredRequestsAsync(expiryDateTime, ct);
	}
	
	private async Task WaitForStartAsync(CancellationToken ct)
	{
		while (true)
		{
			try
			{
				await _notificationSupport.WaitForStartAsync(ct);
			}
			catch (DtpException ex)
			{
				_log.Info($"{nameof(InstrumentationDataManager)} not ready for cleanup: {ex}");
				continue;
			}

			break;
		}
	}

	/// <summary>
	/// Groups the collected items by their item identifier and streams them to the registered clients.
	/// </summary>
	private Task StreamCollectionDatatypeAsync(DatatypeId datatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> itemAndAppIdCollection, CancellationToken ct)
	{
		return Task.Run(
			async () =>
			{
				IEnumerable<(ItemId, IEnumerable<IDatatypeItem>)> itemsById = itemAndAppIdCollection.GroupBy(
					x => x.Item.ItemId,
					(itemId, items) => (itemId, items.Select(x => x.Item).Cast<IDatatypeItem>()));

				await StreamDataAsync(datatypeId, itemsById, ct);
			}, ct);
	}

	/// <summary>
	/// As per name of the parameter, the data is not saved in the <see cref="IDataTable"/> but streamed to the observers registered in the <see cref="_privateStreaming"/> field.
	/// </summary>
	private Task SaveCollectionDatatypeAsPrivateAsync(DatatypeId datatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> itemAndAppIdCollection, CancellationToken ct)
	{
		if (!_privateStreaming.TryGetValue(datatypeId, out List<IObserver<(DatatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>>)>>? observers))
		{
			// Nothing to stream
			return Task.CompletedTask;
		}

		return Task.Run(
			() =>
			{
				_log.Verbose($"Streaming private data for datatype {datatypeId}");
				
				foreach (IObserver<(DatatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>>)> observer in observers)
				{
					observer.OnNext((datatypeId, itemAndAppIdCollection));
				}
			}, ct);
	}

	/// <summary>
	/// Retrieves the most restrictive SMI action for a certain model if it exists and it can be interpreted for the current BIOS version.
	/// </summary>
	/// <remarks>
	/// # Output
	/// - The most restrictive <see cref="SmiAction"/> for the current <c>biosVersion</c>; <c>None</c> if no affecting SMI action was retrieved.
	/// </remarks>
	private async ValueTask<SmiAction> GetSmiActionAsync(string modelName, Version biosVersion, CancellationToken ct)
	{
		DataTable? dt = await GetPolicyTableOfModel(modelName, ct);
		if (dt == null)
		{
			return SmiAction.None;
		}

		int smiActionColumn = dt.Columns.IndexOf("SmiAction");
		int biosVersionColumn = dt.Columns.IndexOf("BiosVersion");
		
		SmiAction globalResult = SmiAction.None;
		foreach (DataRow row in dt.Rows)
		{
			ct.ThrowIfCancellationRequested();

			try
			{
				SmiAction? partialResult = GetSmiAction(
					biosVersion,
					Enum.Parse<SmiAction>(row.Field<string>(smiActionColumn)!),
					row.Field<string>(biosVersionColumn)!.Trim());
				// Trim whitespaces to workaround misconfigurations

				if (!partialResult.HasValue) continue;


				// Other than ignore, the most severe decides
				if (globalResult == SmiAction.None || 
				    globalResult == SmiAction.Ignore && partialResult.Value == SmiAction.BanIt)
				{
					globalResult = partialResult.Value;

					// The most severe action was determined by this command configuration, so no need to continue with fetching this command.
					if (globalResult == SmiAction.BanIt)
					{
						return globalResult;
					}
				}
			}
			catch (Exception e)
			{
				_log.Error($"Error parsing an SMI action policy for {modelName}. (ex)").Debug(e);
			}
		}

		return globalResult;
	}

	/// <summary>
	/// Retrieves all SMI action policies for the specified <paramref name="modelName"/> from all sources according to source priorities. 
	/// </summary>
	/// <remarks>
	/// # Output
	/// - <c>DataTable</c> A valid policy set for the given model, ignoring any restrictions that might apply. <c>null</c> if no policy set for such model was defined.
	/// </remarks>
	private async Task<DataTable?> GetPolicyTableOfModel(string modelName, CancellationToken ct)
	{
		(IDbDataParameter, string)[] parameters = [(await CreateParameterAsync("Model", modelName, ct), "=")];

		_log.Trace($"Restoring restrictions for {modelName}...");
		using DataSet dataSet = await _collectionSmiPolicies.ReadRecordAsync(parameters, cancellationToken: ct);

		return dataSet?.Tables.Count == 1 && dataSet.Tables[0].Rows.Count > 0? 
			       dataSet.Tables[0] : 
			       null;
	}

	/// <summary>
	/// The returned value will be the most restrictive if the version condition applies, even as soon as Ignore is found, since it is the most restrictive parsed action. 
	/// </summary>
	/// <param name="biosVersion">The version that applies to the penalty level of the SMI action</param>
	/// <param name="rowSmiAction">The penalty level specified by this table row</param>
	/// <param name="rowBiosVersionAsString">The raw string that represents the version in the table</param>
	/// <returns>A valid SmiAction if its version string was evaluated to true. Null should it had been a version string that is not a hit on the specified BIOS version.</returns>
	internal static SmiAction? GetSmiAction(Version biosVersion, SmiAction rowSmiAction, string rowBiosVersionAsString)
	{
		if (rowBiosVersionAsString == "*")
		{
			return rowSmiAction;
		}

		//<v# : BIOSv# is less than #
		bool lessThan = rowBiosVersionAsString.StartsWith("<");
		if (lessThan)
		{
			rowBiosVersionAsString = rowBiosVersionAsString.Substring(1);
		}

		Version v = Version.Parse(rowBiosVersionAsString);

		if (lessThan)
		{
			// Don't ignore if we just reached to the version thing in the table 
			return biosVersion < v ? rowSmiAction : null;
		}

		return biosVersion == v ? rowSmiAction : null;
	}

	/// <summary>
	/// Retrieves the embedded policy table of SMI actions. This table was built-in before the data manager persistence was fully compatible. <br/>
	/// Files stored with the same names will not be compromised by this read. 
	/// </summary>
	private async Task<CollectionSmiPolicies> GetEffectiveSmiPolicyAsync(CancellationToken ct)
	{
		async Task<CollectionSmiPolicies?> GetBuiltinPolicyListAsync()
		{
			try
			{
				return JsonConvert.DeserializeObject<CollectionSmiPolicies>(await GetPolicyTypesJson(GetThrottlePolicyJsonStream(), ct));
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Cannot retrieve the builtin policies.");
				return null;
			}
		}

		ConfigurationManager config = new(_log);
		async Task<CollectionSmiPolicies?> GetConfiguredConfigList()
		{
			static CollectionSmiPolicies? ObtainFile(ConfigurationManager cfg)
			{
				if (!cfg.Exists())
				{
					return null;
				}
				
				using (new Disposable(() => cfg.Archive()))
				{
					return JsonConvert.DeserializeObject<CollectionSmiPolicies>(cfg.GetVerifiedJson());
				}
			}

			CollectionSmiPolicies? fileGrabResult = ObtainFile(config);
			if (fileGrabResult != null)
			{
				return fileGrabResult;
			}

			if (!await _dataStore.IsNewDataStoreAsync(ct))
			{
				return null;
			}
			
			_log.Info("New data storage was created and there's no current config file. Intending to restore a past one.");

			return config.TryRestoreLast() ? ObtainFile(config) : null;
		}

		Task<CollectionSmiPolicies?> getEmbeddedListTask = GetBuiltinPolicyListAsync();
		Task<CollectionSmiPolicies?> getFileListTask = GetConfiguredConfigList();

		CollectionSmiPolicies[] both = await Task.WhenAll(getEmbeddedListTask, getFileListTask!);

		return both[1] == null || both[0] != null && string.CompareOrdinal(both[0].TimeStamp, both[1].TimeStamp) > 0? both[0] : both[1];
	}

	/// <summary>
	/// Gets the json file. We have this design so it is testable.
	/// </summary>
	internal static Stream GetThrottlePolicyJsonStream()
	{
		const string resourceName = "throttle_list.json";
		Assembly assembly = Assembly.GetExecutingAssembly();
		var resource = assembly.GetManifestResourceNames().SingleOrDefault(s => s.EndsWith(resourceName));
		if (resource == null)
		{
			throw new DtpException("Missing embedded throttling policy file.");
		}

		return assembly.GetManifestResourceStream(resource)!;
	}

	/// <summary>
	/// Gets the string value of the stream. We have this design so it is testable
	/// </summary>
	internal static async Task<string> GetPolicyTypesJson(Stream stream, CancellationToken ct)
	{
		using StreamReader reader = new StreamReader(stream);
		return await reader.ReadToEndAsync(ct);
	}

	private void OnInitializationStateNotification(object? s, InitializationStateEventArgs e)
	{
		OnBaseInitialized(e.CurrentState);
	}
}
