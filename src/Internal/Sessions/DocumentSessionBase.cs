/*
 * A session collects SqlOperations in a list and sends them to Postgres as one batch on
 * SaveChangesAsync, clearing the list only after the batch succeeds. ExecuteReaderAsync, by
 * contrast, runs a command at once on a freshly opened connection. Each read of Events wraps this
 * same session, so appends made through any of them share one queue.
 */
using System.Data;
using Marten.Events;
using Npgsql;

namespace Marten.Internal.Sessions;

/// <summary>
/// Values fill the positional parameters $1, $2 and so on, in order.
/// </summary>
public record SqlOperation(string Sql, params object?[] Values);

public class DocumentSessionBase(StoreOptions options, NpgsqlDataSource source, string tenantId): IDocumentSession
{
    private readonly List<SqlOperation> _operations = new();

    public StoreOptions Options => options;
    public string TenantId => tenantId;
    public EventStore Events => new(this);

    public void QueueOperation(SqlOperation operation) => _operations.Add(operation);

    public async Task<NpgsqlDataReader> ExecuteReaderAsync(NpgsqlCommand command, CancellationToken token)
    {
        command.Connection = await source.OpenConnectionAsync(token).ConfigureAwait(false);
        // CloseConnection ties the opened connection to the reader, so disposing the reader also
        // closes the connection.
        return await command.ExecuteReaderAsync(CommandBehavior.CloseConnection, token).ConfigureAwait(false);
    }

    public async Task SaveChangesAsync(CancellationToken token = default)
    {
        await using var batch = source.CreateBatch();
        foreach (var operation in _operations)
        {
            var command = new NpgsqlBatchCommand(operation.Sql);
            // Null values are sent as DBNull.
            command.Parameters.AddRange(operation.Values.Select(x => new NpgsqlParameter { Value = x ?? DBNull.Value }).ToArray());
            batch.BatchCommands.Add(command);
        }

        await batch.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        _operations.Clear();
    }
}
