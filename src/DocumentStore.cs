/*
 * Builds a Postgres data source from the options' connection string and creates the event tables
 * as soon as a store is constructed. It then opens sessions that share those options and that
 * source, each tagged with a tenant id.
 */
using Marten.Events;
using Marten.Internal.Sessions;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Marten;

public interface IQuerySession;

public interface IDocumentOperations: IQuerySession;

public interface IDocumentSession: IDocumentOperations
{
    EventStore Events { get; }
    Task SaveChangesAsync(CancellationToken token = default);
}

public class StoreOptions
{
    public string ConnectionString { get; set; } = "";
    public ILoggerFactory? LogFactory { get; set; }
    public ILogger? DotNetLogger { get; set; }
    public EventGraph EventGraph { get; } = new();
    public ProjectionOptions Projections { get; } = new();
}

public class DocumentStore
{
    private readonly StoreOptions _options;
    private readonly NpgsqlDataSource _source;

    public DocumentStore(StoreOptions options)
    {
        _options = options;
        _source = NpgsqlDataSource.Create(options.ConnectionString);
        // This runs synchronously in the constructor. The DDL uses create table if not exists, so
        // a second store on the same database leaves existing tables and rows alone.
        _source.CreateCommand(options.EventGraph.Schema).ExecuteNonQuery();
    }

    public IDocumentSession LightweightSession(string tenantId = "*DEFAULT*") =>
        new DocumentSessionBase(_options, _source, tenantId);
}
