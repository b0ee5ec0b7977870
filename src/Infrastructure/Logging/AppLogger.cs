using ZALVOLIX.Services;

namespace ZALVOLIX.Infrastructure.Logging;

/// <summary>
/// The real <see cref="IAppLogger"/> — appends to the daily log
/// <c>%USERPROFILE%\.ZALVOLIX\log\LOG_yyyy_MM_dd.txt</c> with the line format
/// <c>"[HH:mm:ss] [TAG] SOURCE-> message"</c>.
///
/// Levels: Error → "ERR", Warning → "WAR", Info → "MSG", Debug → "DBG".
///
/// A failing file write (locked/missing directory) must never break the
/// producer, so every write is wrapped in a swallow-all catch.
/// </summary>
public sealed class AppLogger : IAppLogger
{
    private static readonly string LogFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ZALVOLIX", "log");
    private const string TagError   = "ERR";
    private const string TagWarning = "WAR";
    private const string TagMessage = "MSG";
    private const string TagDebug   = "DBG";

    public void Error(string source, string message)   => Write(source, message, TagError);
    public void Warning(string source, string message) => Write(source, message, TagWarning);
    public void Info(string source, string message)    => Write(source, message, TagMessage);
    public void Debug(string source, string message)   => Write(source, message, TagDebug);

    private static void Write(string source, string message, string tag)
    {
        try
        {
            // Recreated on every write so a deleted folder comes back; it is a no-op when the
            // folder exists.
            Directory.CreateDirectory(LogFolder);
            // The date is taken at each write, so a session running past midnight continues in the
            // next day's file.
            var path = Path.Combine(LogFolder,
                $"LOG_{DateTime.Now:yyyy_MM_dd}.txt");
            // The source is upper-cased only here. For example, Warning("PcanAdapter", "x") at
            // 14:03:07 gives "[14:03:07] [WAR] PCANADAPTER-> x".
            string line = $"{Timestamp()}[{tag}] {source.ToUpperInvariant()}-> {message}"
                + Environment.NewLine;

            // Opens and closes the file on every line, so no handle is held between writes.
            File.AppendAllText(path, line);
        }
        catch
        {
            // A log failure is never surfaced to the caller; fall back to the
            // console.
            Console.WriteLine($"[{tag}] {source}: {message}");
        }
    }

    /// <summary>
    /// "[HH:mm:ss] " built from a fixed invariant format, independent of the
    /// locale's own time format.
    /// </summary>
    private static string Timestamp()
        => DateTime.Now.ToString("[HH:mm:ss] ", System.Globalization.DateTimeFormatInfo.InvariantInfo);

    /// <summary>
    /// Startup banner: two lines of stars +
    /// "** STARTED version dd/MM/yyyy HH:mm:ss **" + two lines of stars.
    /// </summary>
    public void WriteStartupBanner(string version)
    {
        string stars = "******************************************";
        // This uses the current culture, so "/" and ":" become the locale's separators, unlike
        // Timestamp().
        string item =
            stars + Environment.NewLine +
            stars + Environment.NewLine +
            $"** STARTED {version} {DateTime.Now:dd/MM/yyyy HH:mm:ss} **" + Environment.NewLine +
            stars + Environment.NewLine +
            stars + Environment.NewLine;
        try
        {
            Directory.CreateDirectory(LogFolder);
            File.AppendAllText(Path.Combine(LogFolder, $"LOG_{DateTime.Now:yyyy_MM_dd}.txt"), item);
        }
        catch
        {
            // Same defensive swallow as Write(): a log failure never breaks
            // the producer.
        }
    }

    /// <summary>Shutdown "stopped" block.</summary>
    public void WriteShutdownFooter()
    {
        string item =
            "-----------------------------------------------" + Environment.NewLine +
            $"-- STOPPED {DateTime.Now:dd/MM/yyyy HH:mm:ss} --" + Environment.NewLine +
            "-----------------------------------------------" + Environment.NewLine +
            Environment.NewLine;
        try
        {
            // Unlike the other writers, this does not create the folder; if the folder is missing,
            // the footer is dropped.
            File.AppendAllText(Path.Combine(LogFolder, $"LOG_{DateTime.Now:yyyy_MM_dd}.txt"), item);
        }
        catch
        {
            // Same defensive swallow as Write(): a log failure never breaks
            // the producer.
        }
    }
}
