/*
 * Compacts one event stream: it folds the stream's events into an aggregate of T, then archives
 * that aggregate and queues deletion of the folded events plus a compaction watermark on the
 * session. CompactAsync resolves the aggregator first and then hands control to the inherited
 * ExecuteAsync, which calls back into the protected overrides here. Before an aggregate is
 * returned, the progression table is read so that events are not deleted while an async projection
 * or subscription still has to process them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JasperFx.Core.Reflection;
using JasperFx.Events;
using JasperFx.Events.Aggregation;
using JasperFx.Events.Daemon;
using JasperFx.Events.Projections;
using JasperFx.Events.Protected;
using Marten.Internal.Sessions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace Marten.Events;

internal sealed class MartenStreamCompacting: StreamCompactingExecution<DocumentSessionBase>
{
    /// <summary>
    /// Single shared instance; the constructor is private and the class holds no fields.
    /// </summary>
    public static readonly MartenStreamCompacting Instance = new();

    private MartenStreamCompacting()
    {
    }

    public async Task CompactAsync<T>(StreamCompactingRequest<T> request, DocumentSessionBase session)
        where T : class
    {
        var graph = session.Options;
        // Falls back from the configured log factory to the .NET logger, then to a no-op logger,
        // so logging never sees null.
        var logger = graph.LogFactory?.CreateLogger<StreamCompactingRequest<T>>() ??
                     graph.DotNetLogger ?? NullLogger<StreamCompactingRequest<T>>.Instance;

        // The result is discarded; the call only makes a missing aggregation fail with the wrapped
        // message before any events are read.
        FindAggregator<T>(session);

        if (await ExecuteAsync(request, session).ConfigureAwait(false))
        {
            logger.LogInformation("Compacted stream {Id} from Version {Version} and down",
                request.StreamId ?? (object?)request.StreamKey, request.Version);
        }
        else
        {
            logger.LogInformation(
                "Left stream {Id} alone: there was nothing to compact, or its events fold to no {AggregateType}",
                request.StreamId ?? (object?)request.StreamKey, typeof(T).FullNameInCode());
        }
    }

    protected override IEventStoreOperations EventsFor(DocumentSessionBase session) => session.Events;

    protected override async ValueTask<T?> BuildAggregateAsync<T>(DocumentSessionBase session,
        IReadOnlyList<IEvent> events, CancellationToken token) where T : class
    {
        // The aggregator is looked up again here because the override receives only the session
        // and the events.
        var aggregate = await FindAggregator<T>(session).BuildAsync(events, session, default, token).ConfigureAwait(false);

        // Since this will delete events in bulk, we need to assert that no one is lagging behind
        if (aggregate != null && events.Count > 0)
        {
            // Progress is checked against the sequence of the last event in the list.
            await ensureNoAsyncShardIsBehindAsync<T>(session, events[^1], token).ConfigureAwait(false);
        }

        return aggregate;
    }

    private static async Task ensureNoAsyncShardIsBehindAsync<T>(DocumentSessionBase session,
        IEvent last, CancellationToken token)
        where T : class
    {
        var graph = session.Options;

        // Single-stream aggregations of T itself are excluded from the progress check by
        // projection name, compared ordinally.
        var exemptSources = graph.Projections.All
            .Where(x => x is IAggregateProjection { Scope: AggregationScope.SingleStream } y &&
                        y.AggregateType == typeof(T))
            .Select(x => x.Name)
            .ToHashSet(StringComparer.Ordinal);

        var tenantId = session.TenantId;
        // Each shard gives a pair: its plain identity and the identity recomposed with the
        // session's tenant id. Distinct drops repeated pairs.
        var shards = graph.Projections.AllShards()
            .Where(x => !exemptSources.Contains(x.Name.Name))
            .Select(x => (identity: x.Name.Identity,
                tenanted: ShardName.Compose(x.Name.Name, x.Name.ShardKey, tenantId, x.Name.Version).Identity))
            .Distinct()
            .ToArray();
        // With no shards left to check, the progression table is never queried.
        if (shards.Length == 0)
        {
            return;
        }

        // Both forms of every name go into a single array parameter, so one query covers all
        // shards.
        var names = shards.SelectMany(x => new[] { x.identity, x.tenanted }).Distinct().ToArray();
        var cmd = new NpgsqlCommand(
            $"select name, last_seq_id from {graph.EventGraph.ProgressionTable} where name = any(@names)");
        cmd.Parameters.AddWithValue("names", names);

        var progress = new Dictionary<string, long>(StringComparer.Ordinal);
        await using var reader = await session.ExecuteReaderAsync(cmd, token).ConfigureAwait(false);
        while (await reader.ReadAsync(token).ConfigureAwait(false))
        {
            // Maps each progression name to its last processed sequence; a repeated name keeps the
            // last row read.
            progress[await reader.GetFieldValueAsync<string>(0, token).ConfigureAwait(false)] =
                await reader.GetFieldValueAsync<long>(1, token).ConfigureAwait(false);
        }

        // Where a tenanted row exists, it supersedes the identity row.
        var behind = shards
            .Select(x => (identity: progress.ContainsKey(x.tenanted) ? x.tenanted : x.identity,
                sequence: progress.TryGetValue(x.tenanted, out var tenanted) ? tenanted
                    : progress.GetValueOrDefault(x.identity)))
            .Where(x => x.sequence < last.Sequence)
            .Select(x => $"{x.identity} (at {x.sequence})")
            .ToArray();

        // A shard with no row under either name gets sequence 0. For example, if the last event is
        // at sequence 500, the tenanted row reads 480 and the identity row reads 520, the shard is
        // listed as "… (at 480)".
        if (behind.Length != 0)
        {
            // This runs while the aggregate is being built, before any delete or watermark
            // operation is queued.
            throw new InvalidOperationException(
                $"Cannot compact stream '{last.StreamKey ?? (object)last.StreamId}' through version {last.Version} " +
                $"(sequence {last.Sequence}) yet: these async projections or subscriptions have not processed its " +
                $"events: {string.Join(", ", behind)}. Compacting deletes them, so those would never see them. " +
                "Nothing was compacted; try again once they caught up."
            );
        }
    }

    protected override async Task<bool> TryArchiveAsync<T>(DocumentSessionBase session,
        StreamCompactingRequest<T> request, IReadOnlyList<IEvent> events)
    {
        // Archiving is tried through IDocumentSession first and through IDocumentOperations only
        // if that attempt returns false.
        var archived = await TryArchiveThroughAsync<IDocumentSession, T>(session, request, events)
            .ConfigureAwait(false);
        if (!archived)
        {
            archived = await TryArchiveThroughAsync<IDocumentOperations, T>(session, request, events)
                .ConfigureAwait(false);
        }

        return archived;
    }

    protected override void DeleteEvents(DocumentSessionBase session, long[] sequences)
    {
        // Queued on the session rather than run immediately, so the delete is carried out with the
        // session's other pending work.
        session.QueueOperation(new DeleteEventsOperation(sequences));
    }

    protected override void RecordCompactionWatermark(DocumentSessionBase session, Guid? streamId, string? streamKey,
        long version)
    {
        // Queued in the same way, carrying the event graph together with whichever of the stream
        // id or key is set.
        session.QueueOperation(
            new RecordCompactionWatermarkOperation(session.Options.EventGraph, streamId, streamKey, version));
    }

    /// <summary>
    /// Any exception from the lookup is rethrown as InvalidOperationException, with the original
    /// exception kept as the inner exception.
    /// </summary>
    private static IAggregator<T, IQuerySession> FindAggregator<T>(DocumentSessionBase session) where T : class
    {
        try
        {
            return session.Options.Projections.AggregatorFor<T>();
        }
        catch (Exception e)
        {
            throw new InvalidOperationException(
                $"Unable to build an aggregation for type {typeof(T).FullNameInCode()} in order to compact this stream. " +
                "Compaction folds the stream into a single Compacted<T> event and deletes the events it folded, so " +
                "it cannot proceed without a usable aggregation. Give the type Create/Apply methods for its events, " +
                "or register an aggregation projection for it.", e);
        }
    }
}
