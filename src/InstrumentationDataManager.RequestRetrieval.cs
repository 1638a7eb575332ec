/*
 * Streams the unexpired collection requests that a client app made for one datatype, and
 * optionally for one item, as a lazy async iterator. It links the caller's token and waits for
 * startup. It then builds equality filters plus an expiry bound, combined with AND, and turns each
 * ScheduleRequests row into a request marked FromRequest.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Service;
using Torritix.Client.Framework.Store.Interfaces;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Common.Attributes;
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.GalveVex.Sdk.Common.Progress;
using Torritix.GalveVex.Sdk.Common.Utilities.BaseClasses;
using Torritix.GalveVex.Sdk.Exceptions;
using Torritix.GalveVex.Sdk.Extensions;
using Torritix.GalveVex.Analytics;
using Torritix.GalveVex.Datatypes;
using Torritix.GalveVex.Datatypes.Analytics;
using Torritix.GalveVex.Interfaces.Analytics.Common;
using Torritix.GalveVex.Sdk.Common.Utilities.Metadata;
using Torritix.GalveVex.Sdk.Common.Utilities.Timers;
using Torritix.GalveVex.Common.Extensions;
using Torritix.GalveVex.Common.PluginInterfaces;
using Newtonsoft.Json;
using Torritix.GalveVex.Sdk.Metadata;
using Torritix.GalveVex.Sdk.Metadata.Commands;
using IDataReader = Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager.IDataReader;

namespace Torritix.GalveVex.DataManager;

/// <summary>
///     Encapsulates local storage and access mechanism for instrumentation data management.
/// </summary>
public sealed partial class InstrumentationDataManager
{
    public async IAsyncEnumerable<CollectionRequestData> RetrieveCollectionRequestAsync(ClientAppId clientAppId,
        DatatypeId datatypeId,
        ItemId itemId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The finally block below disposes this source when enumeration completes, throws or is
        // abandoned by the consumer.
        CancellationTokenSource linkedCts = LinkToken(cancellationToken);
        try
        {
            var token = linkedCts.Token;
            await _notificationSupport.WaitForStartAsync(token);
            _log.Trace($"{nameof(RetrieveCollectionRequestAsync)}: retrieving request by client {clientAppId}");

            // ClientAppId and DatatypeId are matched with =, and Expires uses >=, so a request
            // that expires exactly now is still returned. When itemId.IsAll, the ItemId entry is a
            // default tuple with both parts null.
            var parameters = new[]
                {
                    (await CreateParameterAsync("ClientAppId", clientAppId, token), "="),
                    (await CreateParameterAsync("DatatypeId", datatypeId, token), "="),
                    !itemId.IsAll ? (await CreateParameterAsync("ItemId", itemId, token), "=") : default,
                    (await CreateParameterAsync("Expires", DateTimeOffset.Now, token), ">=")
                }
                .Where(p => p.Item1 != null || p.Item2 != null)
                .ToArray();

            IDataReader? reader = await _scheduleRequests.ReadRecordStreamAsync(parameters, "AND", token);
            // A using statement on a null reader does nothing, so the null check can come inside
            // the block.
            using (reader)
            {
                if (reader is null || !reader.HasRows) yield break;

                // A malformed Interval or Duration throws FieldParseException inside the argument
                // list. No per-row catch exists, so enumeration stops at that row.
                while (await reader.ReadAsync(token))
                    yield return CollectionRequestData.Create(
                        new ClientAppId(reader.GetFieldValue<string>(nameof(ClientAppId))),
                        new DatatypeId(reader.GetFieldValue<string>(nameof(DatatypeId))),
                        new ItemId(reader.GetFieldValue<string>(nameof(ItemId))),
                        new CollectionRequestId(reader.GetFieldValue<string>("RequestId")),
                        await _dataStore.ParseDateTimeDbFormatAsync(reader.GetFieldValue<string>("Received"), token),
                        TimeSpan.TryParse(reader.GetFieldValue<string>("Interval"), out var interval)
                            ? interval
                            : throw FieldParseException("Interval"),
                        TimeSpan.TryParse(reader.GetFieldValue<string>("Duration"), out var duration)
                            ? duration
                            : throw FieldParseException("Duration"),
                        CollectionReason.FromRequest);
            }
        }
        finally
        {
            // ReSharper disable once MethodHasAsyncOverload
            linkedCts.Dispose();
        }
    }
}
