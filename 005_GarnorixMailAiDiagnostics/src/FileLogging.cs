/*
 * Supplies an ILogger provider that appends one line per log message to per-day files in a
 * configured directory. Each message and any exception description is redacted first, with line
 * breaks flattened to spaces. A single lock serialises formatting the file choice, the append and
 * the once-per-day removal of old files. IO and access errors are dropped, so logging never throws
 * into the host. When a file would pass the size cap, output moves to numbered sibling files.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Garnorix.MailAi.Diagnostics;

public sealed record FileLoggerOptions
{
    public required string Directory { get; init; }
    public string FilePrefix { get; init; } = "app";
    public int RetainDays { get; init; } = 14;
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880. ResolvePath compares this against the existing file length plus
    /// the length of the new line.
    /// </summary>
    public long MaxFileBytes { get; init; } = 5 * 1024 * 1024;
    public LogLevel MinimumLevel { get; init; } = LogLevel.Information;
}

/// <summary>
/// File logger whose every message passes through the redactor.
/// </summary>
public sealed class RedactingFileLoggerProvider : ILoggerProvider
{
    private readonly FileLoggerOptions _options;
    private readonly TimeProvider _clock;
    private readonly Lock _gate = new();
    /// <summary>
    /// Starts at DateOnly's default value, which never equals a current date, so the first write
    /// always runs a cleanup pass.
    /// </summary>
    private DateOnly _lastCleanup;

    public RedactingFileLoggerProvider(FileLoggerOptions options, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _clock = clock ?? TimeProvider.System;
        Directory.CreateDirectory(options.Directory);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private void Write(LogLevel level, string category, string message, Exception? exception)
    {
        var now = _clock.GetUtcNow();
        var builder = new StringBuilder();
        // The level name is uppercased and cut to three characters, so Information becomes INF,
        // Warning WAR and Critical CRI.
        builder.Append(now.ToString("O", System.Globalization.CultureInfo.InvariantCulture))
            .Append(" [").Append(level.ToString().ToUpperInvariant()[..3]).Append("] ")
            .Append(category).Append(": ")
            .Append(SecretRedactor.Redact(message).ReplaceLineEndings(" "));
        if (exception is not null)
        {
            builder.Append(" | ").Append(SecretRedactor.Describe(exception, 300).ReplaceLineEndings(" "));
        }

        builder.AppendLine();

        lock (_gate)
        {
            try
            {
                // The day is taken from the UTC time, so files roll over at UTC midnight. The
                // length passed in is the line's character count.
                File.AppendAllText(ResolvePath(DateOnly.FromDateTime(now.UtcDateTime), builder.Length), builder.ToString(), Encoding.UTF8);
                Cleanup(DateOnly.FromDateTime(now.UtcDateTime));
            }
            catch (IOException)
            {
                // Logging must not crash the host.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private string ResolvePath(DateOnly day, int incomingBytes)
    {
        var baseName = $"{_options.FilePrefix}-{day:yyyyMMdd}";
        // Tries prefix-yyyyMMdd.log first, then .1.log up to .99.log, and returns the first that
        // is missing or has room. For example, with a 5,242,880 cap and the base file at 5,242,800
        // bytes, a 100-character line goes to the .1.log file.
        for (int index = 0; index < 100; index++)
        {
            var name = index == 0 ? $"{baseName}.log" : $"{baseName}.{index}.log";
            var path = Path.Combine(_options.Directory, name);
            if (!File.Exists(path) || new FileInfo(path).Length + incomingBytes <= _options.MaxFileBytes)
            {
                return path;
            }
        }

        // Once all 100 candidates are full, every later line for that day goes to this file, which
        // has no size check.
        return Path.Combine(_options.Directory, baseName + ".overflow.log");
    }

    /// <summary>
    /// Runs at most once per UTC day per provider. Files last written before midnight RetainDays
    /// ago are deleted. With 14 days, a run on the 15th removes files last written before the 1st.
    /// The search pattern also matches numbered and overflow files.
    /// </summary>
    private void Cleanup(DateOnly today)
    {
        if (_lastCleanup == today)
        {
            return;
        }

        _lastCleanup = today;
        var cutoff = today.AddDays(-_options.RetainDays);
        foreach (var file in Directory.EnumerateFiles(_options.Directory, _options.FilePrefix + "-*.log"))
        {
            if (File.GetLastWriteTimeUtc(file) < cutoff.ToDateTime(TimeOnly.MinValue))
            {
                try
                {
                    // An IOException skips only that file. An UnauthorizedAccessException ends the
                    // pass and is caught in Write, and because _lastCleanup is already set, no
                    // retry happens that day.
                    File.Delete(file);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    private sealed class FileLogger : ILogger
    {
        private RedactingFileLoggerProvider _provider;
        private string _category;

        public FileLogger(RedactingFileLoggerProvider provider, string category)
        {
            _provider = provider;
            _category = category;
        }

        /// <summary>
        /// Scopes are not supported, so scope state is never written to the file.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel)
            => logLevel != LogLevel.None && logLevel >= _provider._options.MinimumLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // Both the formatted text and the exception are passed on, and Write appends the
            // redacted exception description after " | ".
            _provider.Write(logLevel, _category, formatter(state, exception), exception);
        }
    }
}
