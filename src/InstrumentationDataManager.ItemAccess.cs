/*
 * Records which client app IDs may read each collected item, and streams the items whose
 * collection time falls inside a window. Both methods link the caller's token with
 * ApplicationCancellationToken, so either token can stop the work. The streaming method then tells
 * the two apart so it can report a client disconnect. Writes go through parameterized SQL on the
 * Security table, and reads come from the data manager gateway.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.GalveVex.Analytics;
using Torritix.GalveVex.Common.Attributes;
using Torritix.GalveVex.Common.PluginInterfaces;
using Torritix.GalveVex.Common.PluginInterfaces.DataManager;
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.Common.Utilities;
using Torritix.GalveVex.DataManager.Properties;
using Torritix.GalveVex.Datatypes;
using Torritix.GalveVex.Instrumentation;
using Torritix.GalveVex.Metadata;
using Torritix.GalveVex.Platform.Common;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.DataManager;
using Torritix.GalveVex.Sdk.Common.Gateways;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.GalveVex.Sdk.Common.Utilities.BaseClasses;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.GalveVex.DataManager;

public sealed partial class InstrumentationDataManager : BaseDataManager, IDataManager
{
    public async Task CreateAndUpdateAppIdRelationshipsForItemsAsync(IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> items, CancellationToken cancellationToken = default)
    {
        // The linked source is disposed at method exit, and its token is canceled when either the
        // caller's token or the application token is.
        using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, ApplicationCancellationToken);
        cancellationToken = cancellationTokenSource.Token;

        foreach (var item in items)
        {
            // Built from the linked token, then appended together with its parameter to each
            // statement run for this item.
            var (cancelParameter, cancelClause) = cancellationToken.CreateDbCancellationInfo();
            var itemIdParameter = DatabaseConnection.CreateParameter(nameof(ItemId), item.Item.ItemId.Value);

            // The inserts below run only when this query returns a data set; its rows are never
            // read.
            var instrumentationDataSet = await DatabaseConnection.ExecuteSqlQueryAsync($"SELECT * FROM Security WHERE ItemId = @itemId {cancelClause}", cancelParameter, itemIdParameter);

            if (instrumentationDataSet is not null)
            {
                foreach (var appId in item.ClientAppIds)
                {
                    var appIdParameter = DatabaseConnection.CreateParameter("AppId", appId.Value);

                    // OR IGNORE turns a constraint conflict into a skipped row instead of an
                    // error, so registering an existing pair again does not fail. The item ID
                    // parameter is reused for every app ID.
                    var res = await DatabaseConnection.RunSqlCommandAsync($"INSERT OR IGNORE INTO Security (AppId, ItemId) VALUES (@appId, @itemId) {cancelClause}", cancelParameter, appIdParameter, itemIdParameter);

                    // A negative count is only logged: the loop goes on to the next app ID, and no
                    // exception reaches the caller.
                    if (res < 0)
                    {
                        _log.Error($"Failure occured while registering App ID {appId} for Item ID {item.Item.ItemId}")
                            .With("GalveVexClientAppId", new { ClientAppId = appId }, isSerializable: true)
                            .With("ClientAppId", appId);
                    }
                }
            }
        }
    }

    public async IAsyncEnumerable<(long HeadItemId, ICollectionDatatypeItem Item)> GetItemsSinceIdAsync(DatatypeId datatypeId, ItemId itemId, DateTimeOffset from, DateTimeOffset to, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, ApplicationCancellationToken);
        cancellationToken = cancellationTokenSource.Token;

        await foreach (var setDatatypeItem in DataManagerGateway.GetItemDatatypesSinceItemIdAsync(datatypeId, itemId, ConsumerType.BulkAnalytics, false, cancellationToken))
        {
            _log.Verbose($"Retrieved item version set {setDatatypeItem.DatatypeId} {setDatatypeItem.ItemId} ({setDatatypeItem.Item.ItemVersion})");

            // Both bounds are inclusive: with from at 09:00 and to at 10:00, an item collected at
            // exactly 10:00 is yielded, but one collected at 10:01 is not. Items that are not
            // collection items are dropped.
            if (setDatatypeItem.Item is ICollectionDatatypeItem collectionDatatypeItem && collectionDatatypeItem.Timestamp >= from && collectionDatatypeItem.Timestamp <= to)
            {
                yield return (setDatatypeItem.HeadItemId, collectionDatatypeItem);
            }
        }

        _log.Debug($"({ApplicationCancellationToken.IsCancellationRequested}) ({cancellationToken.IsCancellationRequested} : {ApplicationCancellationToken.IsCancellationRequested})");
        // If the linked token is canceled while the application token is not, the caller's token
        // fired. That case is reported as a client disconnect instead of the stream ending
        // normally.
        if (cancellationToken.IsCancellationRequested && !ApplicationCancellationToken.IsCancellationRequested)
        {
            throw DtpStreamingException.ClientDisconnected();
        }

        // When the stream ends without throwing, one extra (-1, null) pair follows the filtered
        // items, so consumers must handle the null item.
        yield return (-1, null);
    }
}
