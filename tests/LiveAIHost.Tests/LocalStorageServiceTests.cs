/*
 * Tests LocalStorageService, which keeps chat history and daily statistics in a SQLite file under
 * the user's application-data folder. FreshStorage empties that shared file before each test.
 * Messages are built with every field set away from its default, so a round trip proves each
 * column is stored. The last test replaces the file with an older table layout to check the
 * upgrade.
 */
using LiveAIHost.Models;
using LiveAIHost.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace LiveAIHost.Tests;

public class LocalStorageServiceTests
{
    private static readonly string DbPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LiveAIHost", "localdb.sqlite");

    private static LocalStorageService FreshStorage()
    {
        var storage = new LocalStorageService();
        storage.DeleteChatHistory();
        // Together with DeleteChatHistory this empties the tables: with a negative number of days
        // kept, no older row is recent enough to stay.
        storage.ClearOldData(-1);
        return storage;
    }

    private static ChatMessage Message(string text, DateTime at) =>
        new() { Username = "budi", Text = text, Timestamp = at, Type = MessageType.Gift, IsModerator = true, MockCoins = 7 };

    [Fact]
    public void History_ComesBackNewestFirst_WithEveryField_UpToTheLimit()
    {
        var storage = FreshStorage();
        var now = DateTime.Now;
        storage.SaveChatMessage(Message("first", now.AddMinutes(-2)));
        storage.SaveChatMessage(Message("third", now));
        // The messages are saved out of timestamp order, so the result below proves sorting by
        // time rather than by insertion.
        storage.SaveChatMessage(Message("second", now.AddMinutes(-1)));

        var history = storage.GetChatHistory(2).ToList();

        Assert.Equal(new[] { "third", "second" }, history.Select(m => m.Text));
        var newest = history[0];
        Assert.Equal(("budi", MessageType.Gift, true, false, 7), (newest.Username, newest.Type, newest.IsModerator, newest.IsBlocked, newest.MockCoins));
        // Exact equality with now shows that the timestamp is stored without losing precision.
        Assert.Equal(now, newest.Timestamp);
    }

    [Fact]
    public void DateRange_IncludesItsStart_AndExcludesItsEnd()
    {
        var storage = FreshStorage();
        var day = DateTime.Today.AddDays(-1);
        storage.SaveChatMessage(Message("midnight", day));
        storage.SaveChatMessage(Message("evening", day.AddHours(23)));
        storage.SaveChatMessage(Message("next day", day.AddDays(1)));

        var history = storage.GetChatHistory(day, day.AddDays(1)).Select(m => m.Text);

        Assert.Equal(new[] { "evening", "midnight" }, history);
    }

    [Fact]
    public void DeleteChatHistory_RemovesEveryMessage()
    {
        var storage = FreshStorage();
        storage.SaveChatMessage(Message("hello", DateTime.Now));

        storage.DeleteChatHistory();

        Assert.Empty(storage.GetChatHistory());
    }

    [Fact]
    public void DailyStat_IsFoundByItsDay_AndNotByTheNext()
    {
        var storage = FreshStorage();
        var afternoon = DateTime.Today.AddHours(15);
        storage.SaveDailyStat(new DailyStat { Date = afternoon, TotalMessages = 12, TotalGifts = 3, TotalIncome = 40, FaqMatches = 2, AiReplies = 5, AverageResponseTime = 1.5 });

        // Looked up by the day's midnight, the stat saved at 15:00 is found, and it comes back
        // with its full time.
        var stat = storage.GetDailyStat(DateTime.Today);

        Assert.NotNull(stat);
        Assert.Equal((afternoon, 12, 3, 40, 2, 5, 1.5), (stat!.Date, stat.TotalMessages, stat.TotalGifts, stat.TotalIncome, stat.FaqMatches, stat.AiReplies, stat.AverageResponseTime));
        Assert.Null(storage.GetDailyStat(DateTime.Today.AddDays(1)));
    }

    [Fact]
    public void ClearOldData_DropsOnlyRowsOlderThanTheDaysKept()
    {
        var storage = FreshStorage();
        // At 40 and 5 days back, the two rows fall on either side of a 30-day cutoff.
        storage.SaveChatMessage(Message("old", DateTime.UtcNow.AddDays(-40)));
        storage.SaveChatMessage(Message("recent", DateTime.UtcNow.AddDays(-5)));
        storage.SaveDailyStat(new DailyStat { Date = DateTime.UtcNow.Date.AddDays(-40), TotalMessages = 1 });

        storage.ClearOldData(30);

        Assert.Equal(new[] { "recent" }, storage.GetChatHistory().Select(m => m.Text));
        Assert.Null(storage.GetDailyStat(DateTime.UtcNow.Date.AddDays(-40)));
    }

    [Fact]
    public void OldDatabase_WithoutMockCoins_IsMigrated_AndKeepsItsRows()
    {
        // Pooled connections are cleared so that no open handle keeps the old file alive before it
        // is deleted and replaced.
        SqliteConnection.ClearAllPools();
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        File.Delete(DbPath);
        using (var connection = new SqliteConnection($"Data Source={DbPath}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // This table has no MockCoins column, which the service must add on opening without
            // dropping this row.
            command.CommandText = @"
                CREATE TABLE ChatHistory (Id TEXT PRIMARY KEY, Username TEXT NOT NULL, Text TEXT NOT NULL,
                    Timestamp INTEGER NOT NULL, Type INTEGER NOT NULL, IsModerator INTEGER DEFAULT 0, IsBlocked INTEGER DEFAULT 0);
                INSERT INTO ChatHistory (Id, Username, Text, Timestamp, Type) VALUES ('old-1', 'sari', 'dari versi lama', 1, 0);";
            command.ExecuteNonQuery();
        }
        // The pools are cleared again so the service opens the file anew and sees the old layout.
        SqliteConnection.ClearAllPools();

        var storage = new LocalStorageService();
        storage.SaveChatMessage(Message("baru", DateTime.Now));

        var history = storage.GetChatHistory().ToList();
        // The new row comes first because it is newest, and the old row reads 0 coins from the
        // added column.
        Assert.Equal(new[] { ("baru", 7), ("dari versi lama", 0) }, history.Select(m => (m.Text, m.MockCoins)));
    }
}
