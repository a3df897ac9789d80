/*
 * Appends timestamped messages to one log file under ~/Logs, and lets callers clear it, read its
 * bytes or get its name and path. All instances share one cached path and one semaphore, so
 * writes, reads and clearing run one at a time within the process. A write happens only when the
 * instance was built with showDebugInfo true, and a file over the size limit is deleted just
 * before the next append. Failures while writing, clearing or reading are swallowed.
 */
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Logger;

/// <summary>
/// Simple file logger
/// </summary>
public class ZENDATRALogger
{
    /// <summary>
    /// Computed once on first use and then shared by every instance.
    /// </summary>
    private static string? _logFilePath;
    private readonly bool _enabled;
    /// <summary>
    /// Static so every instance queues on the same file, and a single slot lets only one operation
    /// touch the file at a time.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Checked before each append, so the file can pass this size by the one message that follows
    /// before it is deleted and restarted.
    /// </summary>
    private const long MaxLogSize = 10 * 1024 * 1024; // 10MB

    public ZENDATRALogger(bool showDebugInfo = false)
    {
        _enabled = showDebugInfo;
    }

    private static string ResolveLogFilePath()
    {
        if (_logFilePath == null)
        {
            // For example, a system name of MelveVo.Foo gives Foo.log, and an empty result falls
            // back to PluginLog.log.
            var fileName = PluginLog.SystemName.Replace("MelveVo.", "");
            if (fileName.Length == 0) fileName = "PluginLog";

            _logFilePath = EngineContext.Current.Resolve<INopFileProvider>().MapPath("~/Logs/" + fileName + ".log");
        }
        return _logFilePath;
    }

    /// <summary>
    /// Writes a line to the log file
    /// </summary>
    public async Task LogMessageAsync(string message)
    {
        try
        {
            if (!_enabled)
            {
                return;
            }

            // The timestamp goes on its own line above the message, and WriteLineAsync ends the
            // entry with a further newline.
            message = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {Environment.NewLine}{message}";

            await _gate.WaitAsync();
            try
            {
                var file = new FileInfo(ResolveLogFilePath());

                if (file.Exists && file.Length > MaxLogSize)
                {
                    file.Delete();
                }

                // Append creates the file if it is absent, and FileShare.Read lets other readers
                // open it while it is being written.
                using var fs = new FileStream(file.FullName, FileMode.Append, FileAccess.Write, FileShare.Read);
                using var sw = new StreamWriter(fs);
                await sw.WriteLineAsync(message);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch
        {
            // ignore logging failures
        }
    }

    public void ClearLogFile()
    {
        _gate.Wait();
        try
        {
            var file = new FileInfo(ResolveLogFilePath());
            if (file.Exists)
            {
                file.Delete();
            }
        }
        catch
        {
            // ignore
        }
        finally
        {
            _gate.Release();
        }
    }

    public string GetFileName()
    {
        return Path.GetFileName(ResolveLogFilePath());
    }

    public string GetLogFilePath()
    {
        return ResolveLogFilePath();
    }

    /// <summary>
    /// Returns null both when the file is missing and on any read error, so a caller cannot tell
    /// these two cases apart.
    /// </summary>
    public async Task<byte[]?> ReadAllBytesAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var path = ResolveLogFilePath();
            if (!File.Exists(path))
            {
                return null;
            }
            return await File.ReadAllBytesAsync(path);
        }
        catch
        {
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }
}
