// Stand-in for the event-store abstractions package the code imports, its maker's own and so not used.
namespace JasperFx.Core.Reflection
{
    public static class TypeExtensions
    {
        public static string FullNameInCode(this Type type) => type.IsGenericType
            ? $"{type.Namespace}.{type.Name.Split('`')[0]}<{string.Join(", ", type.GetGenericArguments().Select(FullNameInCode))}>"
            : type.FullName!.Replace('+', '.');
    }
}

namespace JasperFx.Events
{
    public interface IEvent
    {
        long Sequence { get; }
        long Version { get; }
        Guid StreamId { get; }
        string? StreamKey { get; }
        object Data { get; }
    }

    public interface IEventStoreOperations
    {
        Task<IReadOnlyList<IEvent>> FetchStreamAsync(Guid streamId, long version = 0);
        void Append(Guid streamId, long version, object @event);
    }

    public class StreamCompactingRequest<T>
    {
        public Guid? StreamId { get; set; }
        public string? StreamKey { get; set; }
        public long Version { get; set; }
        public object? Archiver { get; set; }
    }

    public record Compacted<T>(T Snapshot);

    public interface IEventsArchiver<TOperations>
    {
        Task ArchiveAsync(TOperations operations, IReadOnlyList<IEvent> events);
    }
}

namespace JasperFx.Events.Aggregation
{
    public enum AggregationScope
    {
        SingleStream,
        MultiStream
    }

    public interface IAggregateProjection
    {
        AggregationScope Scope { get; }
        Type AggregateType { get; }
    }

    public interface IAggregator<T, TQuerySession>
    {
        ValueTask<T?> BuildAsync(IReadOnlyList<IEvent> events, TQuerySession session, T? snapshot, CancellationToken token);
    }
}

namespace JasperFx.Events.Projections
{
    public interface IProjectionSource
    {
        string Name { get; }
    }

    public record ShardName(string Name, string ShardKey, int Version, string? TenantId = null)
    {
        public string Identity => $"{Name}:{ShardKey}:{Version}" + (TenantId == null ? "" : $":{TenantId}");

        public static ShardName Compose(string name, string shardKey, string? tenantId, int version) =>
            new(name, shardKey, version, tenantId);
    }
}

namespace JasperFx.Events.Daemon
{
    public record AsyncShard(Projections.ShardName Name);
}

namespace JasperFx.Events.Protected
{
    public abstract class StreamCompactingExecution<TSession>
    {
        protected abstract IEventStoreOperations EventsFor(TSession session);
        protected abstract ValueTask<T?> BuildAggregateAsync<T>(TSession session, IReadOnlyList<IEvent> events,
            CancellationToken token) where T : class;
        protected abstract Task<bool> TryArchiveAsync<T>(TSession session, StreamCompactingRequest<T> request,
            IReadOnlyList<IEvent> events) where T : class;
        protected abstract void DeleteEvents(TSession session, long[] sequences);
        protected abstract void RecordCompactionWatermark(TSession session, Guid? streamId, string? streamKey, long version);

        public async Task<bool> ExecuteAsync<T>(StreamCompactingRequest<T> request, TSession session) where T : class
        {
            var operations = EventsFor(session);
            var events = await operations.FetchStreamAsync(request.StreamId!.Value, request.Version).ConfigureAwait(false);
            if (events.Count == 0 || await BuildAggregateAsync<T>(session, events, default).ConfigureAwait(false) is not { } aggregate)
            {
                return false;
            }

            await TryArchiveAsync(session, request, events).ConfigureAwait(false);
            DeleteEvents(session, events.Select(x => x.Sequence).ToArray());
            request.Version = events[^1].Version;
            operations.Append(request.StreamId.Value, request.Version, new Compacted<T>(aggregate));
            RecordCompactionWatermark(session, request.StreamId, request.StreamKey, request.Version);
            return true;
        }

        protected async Task<bool> TryArchiveThroughAsync<TOperations, T>(TSession session,
            StreamCompactingRequest<T> request, IReadOnlyList<IEvent> events)
        {
            if (request.Archiver is not IEventsArchiver<TOperations> archiver || session is not TOperations operations)
            {
                return false;
            }

            await archiver.ArchiveAsync(operations, events).ConfigureAwait(false);
            return true;
        }
    }
}
