namespace PokerTilingManager.Services;

/// <summary>
/// The session timer: it starts when tables are first seen, keeps running while the app is open
/// (closing tables does not pause it) and starts again on a new day.
/// </summary>
internal sealed class DailySessionTimerState
{
    private DateTimeOffset? _startedAt;

    public bool IsRunning => _startedAt is not null;

    public void ObserveTables(int count, DateTimeOffset now)
    {
        if (_startedAt is { } started && started.Date != now.Date) _startedAt = null;
        if (_startedAt is null && count > 0) _startedAt = now;
    }

    public TimeSpan ElapsedAt(DateTimeOffset now) =>
        _startedAt is { } started && now > started ? now - started : TimeSpan.Zero;
}
