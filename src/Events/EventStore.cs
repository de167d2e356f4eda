/*
 * Appends events to a Postgres events table and reads streams back; EventGraph holds the DDL for
 * the events, progression and streams tables. Appends are only queued on the session and run when
 * it saves, while FetchStreamAsync queries at once on its own connection. Compaction is handed to
 * MartenStreamCompacting.Instance together with this session.
 */
using System.Text.Json;
using JasperFx.Events;
using Marten.Internal.Sessions;
using Npgsql;

namespace Marten.Events;

public class EventGraph
{
    public string ProgressionTable => "progression";

    internal string Schema => $"""
        create table if not exists events (seq_id bigserial primary key, stream_id uuid, version bigint, type text, data jsonb);
        create table if not exists {ProgressionTable} (name text primary key, last_seq_id bigint);
        create table if not exists streams (id uuid primary key, compacted_version bigint);
        """;
}

internal record DeleteEventsOperation(long[] Sequences)
    : SqlOperation("delete from events where seq_id = any($1)", Sequences);

/// <summary>
/// Only StreamId and Version become SQL parameters, and the upsert lets a later compaction of the
/// same stream overwrite compacted_version.
/// </summary>
internal record RecordCompactionWatermarkOperation(EventGraph Graph, Guid? StreamId, string? StreamKey, long Version)
    : SqlOperation("insert into streams values ($1, $2) on conflict (id) do update set compacted_version = $2",
        StreamId, Version);

internal record StoredEvent(long Sequence, long Version, Guid StreamId, string? StreamKey, object Data): IEvent;

public class EventStore(DocumentSessionBase session): IEventStoreOperations
{
    /// <summary>
    /// Each event is appended with version 0 so the insert picks the next number. Statements in one
    /// batch run in order, so Added(1), Added(2) and Added(3) on a new stream get versions 1, 2 and
    /// 3.
    /// </summary>
    public void Append(Guid streamId, params object[] events) => Array.ForEach(events, x => Append(streamId, 0, x));

    /// <summary>
    /// The aggregate max always yields one row, so exactly one event is inserted. nullif turns
    /// version 0 into null, max over an empty stream is null, and coalesce then falls back to 1.
    /// The assembly-qualified type name is stored so reads can restore the CLR type.
    /// </summary>
    public void Append(Guid streamId, long version, object @event) => session.QueueOperation(new SqlOperation(
        "insert into events (stream_id, version, type, data) " +
        "select $1, coalesce(nullif($2, 0), max(version) + 1, 1), $3, $4::jsonb from events where stream_id = $1",
        streamId, version, @event.GetType().AssemblyQualifiedName, JsonSerializer.Serialize(@event)));

    public async Task<IReadOnlyList<IEvent>> FetchStreamAsync(Guid streamId, long version = 0)
    {
        // Version 0 returns the whole stream; any other version returns events up to and including
        // it, so 2 over versions 1 to 3 gives 1 and 2.
        var command = new NpgsqlCommand("select seq_id, version, type, data from events " +
            "where stream_id = $1 and ($2 = 0 or version <= $2) order by version")
        {
            Parameters = { new() { Value = streamId }, new() { Value = version } }
        };
        var events = new List<IEvent>();
        await using var reader = await session.ExecuteReaderAsync(command, default).ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // StreamKey is always null here, and Type.GetType resolves the stored type name so the
            // JSON can be deserialized into it.
            events.Add(new StoredEvent(reader.GetInt64(0), reader.GetInt64(1), streamId, null,
                JsonSerializer.Deserialize(reader.GetString(3), Type.GetType(reader.GetString(2))!)!));
        }

        return events;
    }

    public Task CompactStreamAsync<T>(StreamCompactingRequest<T> request) where T : class =>
        MartenStreamCompacting.Instance.CompactAsync(request, session);
}
