using System.IO;
using System.Text;

namespace TavoliAsztalPro.Services;

/// <summary>
/// Diagnosztikai napló: a program naplója (app.log) és tile-onként külön napló (tile-01.log ...),
/// a %LOCALAPPDATA%\TavoliAsztalPro\logs\ mappában. A hívók a saját catch ágaikból is naplóznak,
/// ezért egy sikertelen írás csendben elveszik.
/// </summary>
public static class DiagLog
{
    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TavoliAsztalPro", "logs");
    private static readonly object Sync = new();

    public static void Write(string category, string message)
        => Append("app.log", $"[{category}] {message}");

    /// <summary>A tile saját naplója, a tile egytől számozott címkéje szerint (index 0 → tile-01.log).</summary>
    public static void Tile(int tileIndex, string message)
        => Append($"tile-{tileIndex + 1:D2}.log", message);

    private static void Append(string fileName, string line)
    {
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(Path.Combine(LogDir, fileName),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}", Encoding.UTF8);
            }
            catch { /* a napló nem állíthatja meg a programot */ }
        }
    }
}
