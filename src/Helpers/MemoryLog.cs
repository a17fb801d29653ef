/*
 * Keeps the most recent 200 log messages at Warning or above in memory, oldest first. Every logger
 * this provider creates writes into one shared queue, which is trimmed from the front as it grows,
 * and Recent returns a copy of the queue at the moment it is read.
 */
using System.Collections.Concurrent;

namespace TalviVex.Helpers;

/// <summary>A logger provider that keeps the recent warnings and errors for the status page and the log bundle.</summary>
public class MemoryLog : ILoggerProvider
{
    private const int Capacity = 200;
    private readonly ConcurrentQueue<LogEntry> _entries = new();

    /// <summary>Oldest first.</summary>
    public IReadOnlyList<LogEntry> Recent => _entries.ToArray();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void Dispose() { }

    private void Add(LogEntry entry)
    {
        _entries.Enqueue(entry);
        // With concurrent writers the queue can briefly go past 200; each writer then dequeues
        // until it is back at 200. The 201st entry drops the oldest.
        while (_entries.Count > Capacity)
            _entries.TryDequeue(out _);
    }

    private class Logger(MemoryLog log, string source) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Only Warning, Error and Critical are kept, whatever the host's filters let through.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                log.Add(new LogEntry(DateTime.UtcNow, logLevel.ToString(), source, formatter(state, exception), exception?.ToString()));
        }
    }
}

/// <summary>
/// Exception is the exception's full ToString text, stack trace included, or null when none was
/// logged.
/// </summary>
public record LogEntry(DateTime TimeUtc, string Level, string Source, string Message, string? Exception);
