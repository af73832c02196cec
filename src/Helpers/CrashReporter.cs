namespace BelvaRo.Helpers;

/// <summary>
/// Keeps the last breadcrumb in memory and writes a crash, with that breadcrumb, to a file in the
/// app's data folder, so the next start can show it. Called from catch blocks and before the app
/// exists, so it never throws.
/// </summary>
public static class CrashReporter
{
    private static readonly object Gate = new();
    private static string _lastStep = "";

    private static string CrashFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaRo", "last_crash.txt");

    public static void Save(string source, string message)
    {
        lock (Gate) _lastStep = $"[{source}] {message}";
    }

    public static void Save(string source, Exception ex)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CrashFile)!);
                File.WriteAllText(CrashFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}]\nLast step: {_lastStep}\n{ex}");
            }
        }
        catch { }
    }

    public static string? PopLastCrash()
    {
        try
        {
            lock (Gate)
            {
                if (!File.Exists(CrashFile)) return null;
                var text = File.ReadAllText(CrashFile);
                File.Delete(CrashFile);
                return text;
            }
        }
        catch { return null; }
    }
}
