using Microsoft.Extensions.Logging;

namespace Privivio.Data.LiteDb.Tests;

/// <summary>
/// Keeps the messages logged to it, so a test can read what the DAO logged.
/// </summary>
public class ListLogger : ILogger<AbstractLiteDbDao<TestDbContext>>
{
    public List<string> Messages { get; } = [];

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        Messages.Add(formatter(state, exception));
    }
}
