using MySqlConnector;

namespace BelvaRo.Config;

/// <summary>
/// The connection values in force. SettingsPage fills them from the saved preferences; the strings
/// stay empty until something is saved, so the settings fields show their placeholders.
/// </summary>
public static class AppSettings
{
    public static string MySqlHost { get; set; } = "";
    public static int MySqlPort { get; set; } = 3306;
    public static string MySqlDatabase { get; set; } = "";
    public static string MySqlUser { get; set; } = "";
    public static string MySqlPassword { get; set; } = "";
    public static int SyncIntervalSeconds { get; set; } = 30;

    public static string MySqlConnectionString => new MySqlConnectionStringBuilder
    {
        Server   = MySqlHost,
        Port     = (uint)MySqlPort,
        Database = MySqlDatabase,
        UserID   = MySqlUser,
        Password = MySqlPassword,
    }.ConnectionString;
}
