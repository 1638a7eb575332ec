/*
 * Both methods are lazy async iterators that stream stored collection results for one datatype
 * over an inclusive time window. They first link the caller's token and wait for startup. The
 * client-app variant builds named parameters for an inner join between requesting-app records and
 * result rows, filters them with AND, and turns each row of the first table into an item. The raw
 * variant reads through a data reader, with no client-app filter, and yields each item alongside a
 * long value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Linq;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.GalveVex.Analytics;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Common.Attributes;
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.DataManager.Interfaces;
using Torritix.GalveVex.Instrumentation;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.GalveVex.Sdk.Common.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.BaseClasses;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.DataManager
{
    public sealed partial class InstrumentationDataManager : BaseDataManager, IDataManager, IPrivateDataStreamingSupport
    {
        /// <summary>Retrieves saved collection datatype results requested by a client app.</summary>
        public async IAsyncEnumerable<ICollectionDatatypeItem> RetrieveSavedCollectionDataAsync(
            string clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset from, DateTimeOffset to,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The linked source lives inside the iterator, so it is disposed when enumeration
            // finishes or is abandoned.
            using var linked = LinkToken(cancellationToken);
            var ct = linked.Token;

            // No query is issued until notification support reports that startup has completed, or
            // until the linked token cancels.
            await _notificationSupport.WaitForStartAsync(ct);

            // This join pair matches the Id column to InstrumentationResultsRowId, and both
            // parameters are created with null values.
            var idParameter = await CreateParameterAsync("Id", null, DbType.AnsiString, ct);
            var rowIdParameter = await CreateParameterAsync("InstrumentationResultsRowId", null, DbType.AnsiString, ct);
            var joins = new[] { (idParameter, rowIdParameter) };

            (IDbDataParameter? Parameter, string Operator) fromFilter = (await CreateParameterAsync("Timestamp", from, ct), ">=");
            (IDbDataParameter? Parameter, string Operator) toFilter = (await CreateParameterAsync("Timestamp", to, ct), "<=");
            (IDbDataParameter? Parameter, string Operator) clientAppFilter = (await CreateParameterAsync("ClientAppId", clientAppId, ct), "=");
            (IDbDataParameter? Parameter, string Operator) datatypeFilter = (await CreateParameterAsync("DatatypeId", datatypeId, ct), "=");
            (IDbDataParameter? Parameter, string Operator) itemFilter = itemId.IsSpecific
                ? (await CreateParameterAsync("ItemId", itemId, ct), "=")
                : (null, "");

            // Bounds are inclusive, so a row stamped exactly at from or to is returned. When
            // itemId is not specific, the item tuple has a null parameter and is dropped here,
            // leaving four filters: from, to, client app and datatype.
            var filters = new[] { fromFilter, toFilter, clientAppFilter, datatypeFilter, itemFilter }
                .Where(x => x.Parameter != null)
                .Select(x => (x.Parameter!, x.Operator))
                .ToArray();

            using DataSet? results = await _instrumentationResults.ReadRecordInnerJoinAsync(_requestingAppIds, joins, filters, "AND", ct);

            // A missing result set or a missing first table ends the sequence with no items.
            if (results is null || results.Tables[0] is null)
            {
                yield break;
            }

            // A null Interval column gives a null interval. A malformed PluginId or PluginVersion
            // makes Guid.Parse or Version.Parse throw partway through enumeration.
            foreach (DataRow row in results.Tables[0].AsEnumerable())
            {
                yield return new CollectionDatatypeItem
                {
                    ItemId = ItemIdFromString(row.Field<string>("ItemId")),
                    Timestamp = await GetTimestampWithOffsetAsync(row, ct),
                    SerializedBlob = ParseByteArrayValue(row.Field<object>("Value")),
                    Interval = row.IsNull("Interval") ? null : ParseNullableInterval(row.Field<string>("Interval")),
                    CollectionId = new CollectionId(row.Field<string>("CollectionId")),
                    PluginId = Guid.Parse(row.Field<string>("PluginId")),
                    PluginVersion = Version.Parse(row.Field<string>("PluginVersion"))
                };
            }
        }

        /// <summary>Retrieves raw collection datatype results.</summary>
        public async IAsyncEnumerable<(long, ICollectionDatatypeItem)> RetrieveSavedCollectionDataWithIdsAsync(
            DatatypeId datatypeId, ItemId itemId, DateTimeOffset from, DateTimeOffset to,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            using var linked = LinkToken(cancellationToken);
            var ct = linked.Token;

            await _notificationSupport.WaitForStartAsync(ct);

            // This text names the datatype, the item (or "all items" when itemId.IsAll) and the
            // window, and is reused by the trace and debug messages.
            var context = $" {datatypeId} datatype {(itemId.IsAll ? "all items" : $"item \"{itemId}\"")} from {from} to {to}";

            _log.Trace($"Retrieving collection results for {context}.");

            using var r = await GetReaderAsync(datatypeId, itemId, from, to, ct);

            // A null reader and an empty result are treated the same way: one debug message, then
            // an empty sequence.
            if (r is null || !r.HasRows)
            {
                _log.Debug($"No data for the{context}.");

                yield break;
            }

            // Each advance of the reader yields one pair, so the caller's pace drives reading and
            // the token can stop it between rows.
            while (await r.ReadAsync(ct))
            {
                yield return await GetReaderResultsAsync(r, ct);
            }
        }

        private Task<DateTimeOffset> GetTimestampWithOffsetAsync(DataRow row, CancellationToken ct) =>
            GetTimestampWithOffsetAsync($"(row {row.Field<long>("Id")})", row.Field<string>("Timestamp")!, row.Field<string>("TimeZoneOffset")!, ct);
    }
}
