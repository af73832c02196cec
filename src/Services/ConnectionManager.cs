using System.Data;
using BelvaRo.Config;
using MySqlConnector;

namespace BelvaRo.Services;

/// <summary>
/// The one shared connection. It is opened again when it is closed or when the connection string
/// in AppSettings changed since it was opened, and it serves one caller at a time.
/// </summary>
public class ConnectionManager
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private MySqlConnection? _conn;
    private string? _connString;

    public async Task<MySqlConnection> GetConnectionAsync()
    {
        await _gate.WaitAsync();
        try { return await OpenSharedAsync(); }
        finally { _gate.Release(); }
    }

    public async Task<T> QueryAsync<T>(Func<MySqlConnection, Task<T>> query)
    {
        await _gate.WaitAsync();
        try { return await query(await OpenSharedAsync()); }
        finally { _gate.Release(); }
    }

    public async Task CloseAsync()
    {
        await _gate.WaitAsync();
        try { await DisposeSharedAsync(); }
        finally { _gate.Release(); }
    }

    public async Task ReopenAsync()
    {
        await CloseAsync();
        await GetConnectionAsync();
    }

    private async Task<MySqlConnection> OpenSharedAsync()
    {
        var cs = AppSettings.MySqlConnectionString;
        if (_conn is { State: ConnectionState.Open } && cs == _connString) return _conn;

        await DisposeSharedAsync();
        _conn = new MySqlConnection(cs);
        _connString = cs;
        await _conn.OpenAsync();
        return _conn;
    }

    private async Task DisposeSharedAsync()
    {
        if (_conn is null) return;
        await _conn.DisposeAsync();
        _conn = null;
    }
}
