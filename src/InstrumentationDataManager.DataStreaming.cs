/*
 * Streams collection row ids and collection requests out of the instrumentation results table.
 * Each query is built from column-name parameters joined by AND and read row by row through
 * ReadRecordStreamAsync. Both methods link the caller's token and wait for start before querying.
 * Each result is yielded as soon as its row is read, so a consumer sees results before the whole
 * query has been read.
 */
using System.Data;
using System.Runtime.CompilerServices;

using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;

using Torritix.Client.Security;

using Torritix.GalveVex.Analytics;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Common.Attributes;
using Torritix.GalveVex.Common.PluginInterfaces;
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.Instrumentation;
using Torritix.GalveVex.Metadata;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.GalveVex.Sdk.Common.Utilities.BaseClasses;
using Torritix.GalveVex.Sdk.Exceptions.DataManager;
using Torritix.GalveVex.Sdk.Metadata;

using DCF.Common;

using Newtonsoft.Json;

namespace Torritix.GalveVex.DataManager;

/// <summary>Data Manager for our instrumentation data.</summary>
public sealed partial class InstrumentationDataManager : BaseDataManager, IDataManager, IAgentPlugin, IFrameworkPlugin,
    IRegistrationSupport, IStreamingSupport, IDataManagement, IInitializationNotificationSupport,
    IDatatypeStatePersistence, IConfigurationProfilePersistence, IPrivateDataStreamingSupport
{
    #region Data Streaming Support

    /// <inheritdoc />
    public async IAsyncEnumerable<long> RetrieveCollectionDataIdsAsync(IEnumerable<ICollectionDatatypeItem> items,
        DatatypeId datatypeId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var linked = LinkToken(cancellationToken);
        var token = linked.Token;

        await _notificationSupport.WaitForStartAsync(token);

        // One query is issued per item, matching DatatypeId, ItemId and Timestamp exactly.
        foreach (var item in items)
        {
            _log.Trace(
                $"Finding the row id for {datatypeId}, {item.ItemId}, {item.Timestamp}");

            using var reader = await _instrumentationResults.ReadRecordStreamAsync([
                (await CreateParameterAsync("DatatypeId", datatypeId, token), "="),
                (await CreateParameterAsync("ItemId", item.ItemId, token), "="),
                (await CreateParameterAsync("Timestamp", item.Timestamp, token), "="),
            ], onCompare: "AND", token);

            // Unlike the overload that logs and skips, a missing row throws DataStoreException
            // here and ends the enumeration. Ids already yielded for earlier items have still
            // reached the consumer.
            if (!reader.HasRows)
            {
                throw new DataStoreException(
                    $"Failed to find a row id for {datatypeId}, {item.ItemId}, {item.Timestamp}");
            }

            // Every matching row is yielded, so a duplicated entry produces more than one id for
            // the same item.
            while (await reader.ReadAsync(token))
            {
                yield return reader.GetFieldValue<Int64>("Id");
            }
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<CollectionRequestData> RetrieveRequestsByAppIdAndDatatypeIdAsync(ClientAppId clientAppId,
        DatatypeId datatypeId, ItemId itemId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var linked = LinkToken(cancellationToken);
        var token = linked.Token;

        await _notificationSupport.WaitForStartAsync(token);

        // The item id is matched by equality even when it is not specific. Other queries drop the
        // item condition in that case.
        using var reader = await _instrumentationResults.ReadRecordStreamAsync([
            (await CreateParameterAsync("ClientAppId", clientAppId, token), "="),
            (await CreateParameterAsync("DatatypeId", datatypeId, token), "="),
            (await CreateParameterAsync("ItemId", itemId, token), "="),
        ], onCompare: "AND", token);

        // No matching rows gives an empty sequence rather than an error.
        if (!reader.HasRows)
        {
            yield break;
        }

        while (await reader.ReadAsync(token))
        {
            // The string and byte columns become identifier types through assignment to the typed
            // locals.
            DatatypeId parsedDatatypeId =
                reader.GetFieldValue<string>("DatatypeId");
            ClientAppId parsedClientAppId =
                reader.GetFieldValue<string>("ClientAppId");
            ItemId parsedItemId = reader.GetFieldValue<string>("ItemId");

            CollectionRequestId requestId =
                reader.GetFieldValue<ReadOnlyMemory<byte>>("CollectionRequestId");

            // The timestamp is the only column read asynchronously.
            DateTimeOffset timestamp =
                await reader.GetFieldValueAsync<DateTimeOffset>("Timestamp", token);

            // Only the item, datatype, client, request id and received time are filled in. All
            // other request properties keep their defaults.
            yield return new CollectionRequestData()
            {
                ItemId = parsedItemId,
                DatatypeId = parsedDatatypeId,
                ClientAppId = parsedClientAppId,
                RequestId = requestId,
                Received = timestamp,
            };
        }
    }
    #endregion
}
