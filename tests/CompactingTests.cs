/*
 * Integration tests against the Postgres database named by PG_CONNECTION_STRING: each appends
 * Added events to a stream, compacts it into a Total snapshot and checks what remains. The test
 * class doubles as the archiver and counts the events it is handed. The stream id comes from a
 * fresh Guid for each test instance.
 */
using JasperFx.Events;
using JasperFx.Events.Aggregation;
using JasperFx.Events.Projections;
using Marten;
using Marten.Internal.Sessions;
using Xunit;

namespace EventStore.Tests;

public record Added(int Amount);

public record Total(int Sum)
{
    public static Total Create(Added e) => new(e.Amount);
    public Total Apply(Added e) => new(Sum + e.Amount);
}

public record Projection(string Name, AggregationScope Scope, Type AggregateType): IProjectionSource, IAggregateProjection;

public class CompactingTests: IEventsArchiver<IDocumentOperations>
{
    private readonly Guid _id = Guid.NewGuid();
    private int _archived;

    /// <summary>
    /// Adds the number of events handed over to _archived.
    /// </summary>
    Task IEventsArchiver<IDocumentOperations>.ArchiveAsync(IDocumentOperations operations, IReadOnlyList<IEvent> events) =>
        Task.FromResult(_archived += events.Count);

    /// <summary>
    /// Each call builds a new store, which reruns the DDL, with one projection named totals whose
    /// scope the test chooses.
    /// </summary>
    private static DocumentStore Store(AggregationScope scope) => new(new StoreOptions
    {
        ConnectionString = Environment.GetEnvironmentVariable("PG_CONNECTION_STRING")!,
        Projections = { All = { new Projection("totals", scope, typeof(Total)) } }
    });

    [Fact]
    public async Task Compacts_through_a_version()
    {
        var session = Store(AggregationScope.SingleStream).LightweightSession();
        session.Events.Append(_id, new Added(1), new Added(2), new Added(3));
        await session.SaveChangesAsync();
        // Compacting through version 2 covers events 1 and 2. The assertions expect both to be
        // archived and replaced by Compacted(Total(3)) at version 2, since 1 + 2 = 3, with version
        // 3 left as it was.
        await session.Events.CompactStreamAsync(new StreamCompactingRequest<Total> { StreamId = _id, Version = 2, Archiver = this });
        // The Compacted event goes through Append, which only queues it, so it reaches the
        // database on this save.
        await session.SaveChangesAsync();

        var events = await session.Events.FetchStreamAsync(_id);
        Assert.Equal(2, _archived);
        Assert.Equal([2L, 3L], events.Select(x => x.Version));
        Assert.Equal(new Compacted<Total>(new Total(3)), events[0].Data);
    }

    [Fact]
    public async Task Refuses_until_aggregatable_and_caught_up()
    {
        // Using the stream id as the tenant gives this test its own progression row name.
        var session = Store(AggregationScope.MultiStream).LightweightSession($"{_id}");
        session.Events.Append(_id, new Added(1), new Added(2));
        await session.SaveChangesAsync();
        // Added has no Create or Apply, so building it as an aggregate is expected to fail.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            session.Events.CompactStreamAsync(new StreamCompactingRequest<Added> { StreamId = _id }));
        Assert.StartsWith("Unable to build", error.Message);

        var request = new StreamCompactingRequest<Total> { StreamId = _id };
        // Total can be built, but under a multi-stream projection with no progression row for
        // totals the call is expected to fail with a message naming that projection.
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => session.Events.CompactStreamAsync(request));
        Assert.Contains("totals", error.Message);
        ((DocumentSessionBase)session).QueueOperation(new SqlOperation(
            "insert into progression select $1, max(seq_id) from events", ShardName.Compose("totals", "All", $"{_id}", 1).Identity));
        // Saves the queued progression row named totals:All:1:<stream id> at the current highest
        // seq_id, marking the projection as caught up.
        await session.SaveChangesAsync();
        await session.Events.CompactStreamAsync(request);
        await session.SaveChangesAsync();
        // With Version 0 the whole stream is compacted, leaving only the snapshot event.
        Assert.Single(await session.Events.FetchStreamAsync(_id));
    }
}
