/*
 * Restores saved collection requests and turns stored result rows back into collection items.
 * LoadCollectionRequestsAsync links the caller's token, waits for startup, then reads
 * ScheduleRequests rows that have not yet expired and builds a request from each, skipping rows it
 * cannot build. GetReaderResultsAsync maps the reader's current row to an Id and an item. Its
 * timestamp comes from GetTimestampWithOffsetAsync, which the DataRow overload also uses.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.GalveVex.Analytics;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Common.Attributes;
using Torritix.GalveVex.Common.PluginInterfaces.DataManager;
using Torritix.GalveVex.Common.PluginInterfaces.Datastore;
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.Common.PluginInterfaces.Scheduling;
using Torritix.GalveVex.Instrumentation;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.GalveVex.Sdk.Common.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.BaseClasses;
using Newtonsoft.Json;
using ItemId = Torritix.GalveVex.Sdk.Common.Identifiers.ItemId;
using DatatypeId = Torritix.GalveVex.Sdk.Common.Identifiers.DatatypeId;
using PluginId = Torritix.GalveVex.Sdk.Common.Identifiers.PluginId;
using IDataReader = Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager.IDataReader;

namespace Torritix.GalveVex.DataManager;

// ReSharper disable once ArrangeTypeModifiers
public sealed partial class InstrumentationDataManager : BaseDataManager,
                                                         IRegistrationSupport,
                                                         IStreamingSupport,
                                                         IInitializationNotificationSupport,
                                                         IDataManagement,
                                                         IDatatypeStatePersistence,
                                                         IConfigurationProfilePersistence,
                                                         IDataManager
{
    public async IAsyncEnumerable<CollectionRequestData> LoadCollectionRequestsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The linked source is disposed when enumeration ends or is abandoned, and its token stops
        // the startup wait, the read and each row.
        using var linkedToken = LinkToken(cancellationToken);
        var token = linkedToken.Token;
        await _notificationSupport.WaitForStartAsync(token);
        _log.Trace("LoadCollectionRequestsAsync: Restoring collection requests...");

        // Only rows whose Expires is strictly later than the current UTC time are read, so a
        // request that expires exactly now is not restored.
        var expireDbParameter = await CreateParameterAsync("Expires", DateTimeOffset.UtcNow, token);
        using IDataReader? rows = await _scheduleRequests!.ReadRecordStreamAsync(
            [new(expireDbParameter, ">")],
            onCompare: null,
            token);
        // A null reader and an empty result both end the sequence with no requests.
        if (rows is null || !rows.HasRows)
            yield break;

        // Rows are read only as the consumer asks for the next request.
        while (await rows.ReadAsync(token))
        {
            // Declared outside the try because C# does not allow yield return inside a try block
            // that has a catch clause, so the value is yielded after the block.
            CollectionRequestData? requestData = null;
            try
            {
                var clientAppId = new ClientAppId(rows.GetFieldValue<string>("ClientAppId"));
                var datatypeId = new DatatypeId(rows.GetFieldValue<string>("DatatypeId"));
                var itemId = ItemIdFromString(rows.GetFieldValue<string>("ItemId"));
                var requestId = new CollectionRequestId(rows.GetFieldValue<string>("RequestId"));
                var received = await _dataStore!.ParseDateTimeDbFormatAsync(rows.GetFieldValue<string>("Received"), token);
                TimeSpan interval;
                TimeSpan duration;
                // Interval and Duration are stored as text, and a value that TimeSpan.TryParse
                // rejects stops this row with a column parse exception.
                if (!TimeSpan.TryParse(rows.GetFieldValue<string>("Interval"), out interval))
                    throw ColumnParseException("Interval");
                if (!TimeSpan.TryParse(rows.GetFieldValue<string>("Duration"), out duration))
                    throw ColumnParseException("Duration");
                // Requests restored here are marked StartIn, while RetrieveCollectionRequestAsync
                // marks the requests it reads FromRequest.
                requestData = CollectionRequestData.Create(clientAppId, datatypeId, itemId, requestId, received, interval, duration, CollectionReason.StartIn);
                _log.Trace("LoadCollectionRequestsAsync: Request details: " + JsonConvert.SerializeObject(requestData, Formatting.Indented));
                // Cancellation raises OperationCanceledException, which the ArgumentException
                // catch does not take, so it ends the whole enumeration instead of skipping one
                // row.
                token.ThrowIfCancellationRequested();
            }
            catch (ArgumentException ae)
            {
                // Only an ArgumentException thrown while building the row is caught. It is logged,
                // requestData stays null and the loop moves on to the next row.
                _log.Error("Failed to create CollectionRequestData.").Debug(ae);
            }

            if (requestData != null) yield return requestData;
        }
    }

    /// <summary>
    /// Maps the reader's current row, so the caller must already have advanced it with ReadAsync. A
    /// null Interval column gives a null interval, and a malformed PluginId or PluginVersion makes
    /// Guid.Parse or Version.Parse throw.
    /// </summary>
    private async Task<(long, ICollectionDatatypeItem)> GetReaderResultsAsync(IDataReader reader, CancellationToken ct)
    {
        var id = reader.GetFieldValue<long>("Id");
        // The "(in memory)" label appears only in an offset parse error, unlike the DataRow
        // overload, which puts the row Id there.
        var collectionDatatypeItem = new CollectionDatatypeItem
        {
            ItemId = ItemIdFromString(reader.GetFieldValue<string>("ItemId")),
            Timestamp = await GetTimestampWithOffsetAsync("(in memory)", reader.GetFieldValue<string>("Timestamp"), reader.GetFieldValue<string>("TimeZoneOffset"), ct),
            SerializedBlob = ParseByteArrayValue(reader.GetFieldValue<object>("Value")),
            Interval = reader.IsDBNull("Interval") ? null : ParseNullableInterval(reader.GetFieldValue<string>("Interval")),
            CollectionId = new(reader.GetFieldValue<string>("CollectionId")),
            PluginId = Guid.Parse(reader.GetFieldValue<string>("PluginId")),
            PluginVersion = Version.Parse(reader.GetFieldValue<string>("PluginVersion"))
        };
        return (id , collectionDatatypeItem);
    }

    /// <summary>
    /// The stored UTC timestamp shown again at the offset it was collected with.
    /// </summary>
    private async Task<DateTimeOffset> GetTimestampWithOffsetAsync(string source, string timestamp, string timeZoneOffset, CancellationToken ct)
    {
        // The offset text is parsed first, and the source label goes into the exception so the
        // error shows where the bad value came from.
        if (!TimeSpan.TryParse(timeZoneOffset, out var offset))
            throw FieldParseException($"TimeZoneOffset {source}");
        // ToOffset keeps the instant and changes only the offset: a parsed 14:00 +00:00 with
        // offset text "02:00" comes back as 16:00 +02:00.
        return (await _dataStore.ParseDateTimeDbFormatAsync(timestamp, ct)).ToOffset(offset);
    }
}
