using BelvaRo.Config;
using MySqlConnector;

namespace BelvaRo.Services;

public class MySqlService
{
    /// <summary>
    /// Opens a new connection with the current AppSettings; true when it opens.
    /// </summary>
    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            await using var conn = new MySqlConnection(AppSettings.MySqlConnectionString);
            await conn.OpenAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
