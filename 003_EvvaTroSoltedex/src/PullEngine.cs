using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Soltedex;

/// <summary>
/// Downloads one resource feed page by page from its saved cursor; each page is applied and its
/// cursor saved in one transaction, so an interrupted download resumes where it stopped.
/// </summary>
public sealed class PullEngine(SyncHttpClient client, SqliteConnection connection)
{
    /// <summary>
    /// maxPages limits the pages read in this call (null: until the feed is exhausted).
    /// </summary>
    public async Task<PullSummary> PullAsync(SyncResource resource, int pageSize, int? maxPages, Action<int, int> onPage, CancellationToken cancellationToken)
    {
        var applier = new LocalDatabaseApplier();
        var cursor = (await SyncStateStore.LoadAsync(connection, resource, cancellationToken).ConfigureAwait(false)).Cursor;
        int pages = 0, items = 0;
        var restarted = false;
        while (maxPages is null || pages < maxPages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SyncPage page;
            try
            {
                page = await client.FetchPageAsync(resource, cursor, pageSize, cancellationToken).ConfigureAwait(false);
            }
            catch (SyncException ex) when (ex.Kind == SyncErrorKind.CursorInvalid && cursor is not null && !restarted)
            {
                // The server no longer knows the saved cursor: the feed is read again from the start.
                restarted = true;
                cursor = null;
                await SyncStateStore.ResetFeedAsync(connection, resource, cancellationToken).ConfigureAwait(false);
                continue;
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException)
            {
                throw SyncException.Malformed(ex.Message);
            }
            if (page.HasMore && (string.IsNullOrEmpty(page.NextCursor) || page.NextCursor == cursor))
                throw SyncException.Malformed("Сервер не продвинул курсор следующей страницы.");

            await using (var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                await applier.ApplyItemsAsync(connection, resource, page.Items, cancellationToken, transaction).ConfigureAwait(false);
                if (page.Revocations.Count > 0)
                    await applier.ApplyRevocationsAsync(connection, page.Revocations, cancellationToken, transaction).ConfigureAwait(false);
                await SyncStateStore.SaveAsync(connection, resource, page.NextCursor ?? cursor, !page.HasMore, cancellationToken, transaction).ConfigureAwait(false);
                await SyncWorkspaceStore.MarkExchangedAsync(connection, cancellationToken, transaction).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            pages++;
            items += page.Items.Count;
            onPage(pages, items);
            cursor = page.NextCursor ?? cursor;
            if (!page.HasMore) break;
        }

        // Persons that held records back but are not in the person feed (another person's card
        // seen through a shared case) are read by guid, then the held records are applied again.
        var persons = applier.PendingDependencies.Where(item => item.Resource == SyncResource.Person).Select(item => item.Guid).Distinct().ToList();
        if (persons.Count > 0)
        {
            var fetched = await client.FetchPersonsAsync(persons, cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await applier.ApplyItemsAsync(connection, SyncResource.Person, fetched, cancellationToken, transaction).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        if (applier.ItemsDeferred > 0)
            await applier.ApplyDeferredAsync(connection, cancellationToken, null, resource).ConfigureAwait(false);
        return new PullSummary { Items = items, Pages = pages };
    }
}
