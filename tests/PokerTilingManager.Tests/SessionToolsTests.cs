/*
 * Tests TutorialStore, which keeps tutorial dismissal per account in a folder, and
 * DailySessionTimerState, which is fed table counts with timestamps and reports whether a daily
 * timer runs and how long it has run.
 */
using PokerTilingManager.Services;
using Xunit;

namespace PokerTilingManager.Tests;

public class SessionToolsTests
{
    [Fact]
    public void TutorialIsRememberedPerAccountWithoutTheEmailInTheFileName()
    {
        var directory = Path.Combine(Path.GetTempPath(), "ptm-tutorial-" + Guid.NewGuid().ToString("N"));
        var store = new TutorialStore(directory);
        Assert.True(store.ShouldShow("first@example.com"));

        // RememberDismissal returns true when the dismissal was written.
        Assert.True(store.RememberDismissal("first@example.com", completed: false));

        // Lookup trims spaces and ignores case, so the padded, capitalised form matches the stored
        // account; another account still gets the tutorial.
        Assert.False(store.ShouldShow(" First@Example.com "));
        Assert.True(store.ShouldShow("second@example.com"));
        // No file name contains the account's local part, so the store names its files by
        // something other than the email text.
        Assert.DoesNotContain("first", string.Concat(Directory.GetFiles(directory).Select(Path.GetFileName)));
        Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public void TutorialDismissalReportsAFailedWrite()
    {
        // A file sits where the store's parent directory would go, so the write fails;
        // RememberDismissal returns false instead of throwing.
        var blocker = Path.GetTempFileName();
        Assert.False(new TutorialStore(Path.Combine(blocker, "tutorial")).RememberDismissal("player@example.com", completed: true));
        File.Delete(blocker);
    }

    [Fact]
    public void SessionTimerRunsFromTheFirstTablesAcrossClosedTablesAndRestartsNextDay()
    {
        var timer = new DailySessionTimerState();
        var morning = new DateTimeOffset(2026, 12, 15, 9, 0, 0, TimeSpan.Zero);
        // Zero tables does not start the timer.
        timer.ObserveTables(0, morning);
        Assert.False(timer.IsRunning);

        timer.ObserveTables(2, morning.AddMinutes(5));
        // Dropping back to zero tables keeps it running. Elapsed time counts from the first
        // observation with tables, 09:05 to 10:00, which is 55 minutes.
        timer.ObserveTables(0, morning.AddHours(1));
        Assert.True(timer.IsRunning);
        Assert.Equal(TimeSpan.FromMinutes(55), timer.ElapsedAt(morning.AddHours(1)));

        var nextDay = morning.AddDays(1);
        // The first observation on a new day resets the timer; tables seen at 00:01 and read at
        // 00:10 give 9 minutes.
        timer.ObserveTables(0, nextDay);
        Assert.False(timer.IsRunning);
        timer.ObserveTables(1, nextDay.AddMinutes(1));
        Assert.Equal(TimeSpan.FromMinutes(9), timer.ElapsedAt(nextDay.AddMinutes(10)));
    }
}
