/*
 * Keeps the registered projection sources and names one async shard per source, with shard key All
 * and version 1. AggregatorFor decides how events fold into an aggregate of a type: a registered
 * aggregator for that type if there is one, otherwise one driven by the type's own Create and
 * Apply methods.
 */
using JasperFx.Events;
using JasperFx.Events.Aggregation;
using JasperFx.Events.Daemon;
using JasperFx.Events.Projections;

namespace Marten.Events;

public class ProjectionOptions
{
    public List<IProjectionSource> All { get; } = new();

    public IEnumerable<AsyncShard> AllShards() => All.Select(x => new AsyncShard(new ShardName(x.Name, "All", 1)));

    /// <summary>
    /// The check only needs members named Create and Apply, of any kind or signature; a type
    /// lacking either throws here.
    /// </summary>
    public IAggregator<T, IQuerySession> AggregatorFor<T>() where T : class =>
        All.OfType<IAggregator<T, IQuerySession>>().FirstOrDefault() ??
        (typeof(T).GetMember("Create").Any() && typeof(T).GetMember("Apply").Any()
            ? new ConventionAggregator<T>()
            : throw new InvalidOperationException("The type has no public Create or Apply method"));

    private class ConventionAggregator<T>: IAggregator<T, IQuerySession> where T : class
    {
        public ValueTask<T?> BuildAsync(IReadOnlyList<IEvent> events, IQuerySession session, T? snapshot, CancellationToken token)
        {
            foreach (var data in events.Select(x => x.Data))
            {
                // A Compacted<T> event replaces the state outright. Otherwise Create runs while
                // there is no state and Apply afterwards, matched on the event's exact type, and a
                // missing method leaves the state unchanged. For example, Added(1) then Added(2)
                // gives Total(1), then Total(3).
                snapshot = data is Compacted<T> compacted ? compacted.Snapshot
                    : typeof(T).GetMethod(snapshot == null ? "Create" : "Apply", [data.GetType()])
                        ?.Invoke(snapshot, [data]) as T ?? snapshot;
            }

            return ValueTask.FromResult(snapshot);
        }
    }
}
