/*
 * Stores chat history and per-day statistics in a SQLite file under the roaming application-data
 * folder. The constructor creates the folder and builds or upgrades the schema before any other
 * call, and each method then opens its own short-lived connection. Times are stored as DateTime
 * ticks in INTEGER columns, so range queries compare tick numbers. Most methods log and swallow
 * errors and return empty or null results; DeleteChatHistory and the schema setup rethrow.
 */
using LiveAIHost.Models;
using Microsoft.Data.Sqlite;
using Serilog;
using System.IO;

namespace LiveAIHost.Services;

public class LocalStorageService : ILocalStorageService
{
    private readonly string _dbPath;
    private readonly string _connectionString;

    public LocalStorageService()
    {
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LiveAIHost"
        );
        Directory.CreateDirectory(appData);
        
        _dbPath = Path.Combine(appData, "localdb.sqlite");
        // The connection string names only the file; SQLite creates the file on first open when it
        // does not exist.
        _connectionString = $"Data Source={_dbPath}";
        
        // Runs before any read or write, and its exception propagates, so a service that
        // constructs without error has its tables in place.
        InitializeDatabase();
    }

    public void SaveChatMessage(ChatMessage message)
    {
        try
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                
                // Id is the primary key, so saving a message whose Id is already stored fails; the
                // error is only logged, and the call returns normally.
                command.CommandText = @"
                INSERT INTO ChatHistory (Id, Username, Text, Timestamp, Type, IsModerator, IsBlocked, MockCoins)
                VALUES (@id, @username, @text, @timestamp, @type, @isMod, @isBlocked, @mockCoins)";
                
                command.Parameters.AddWithValue("@id", message.Id);
                // Username and Text are NOT NULL columns, so a null is stored, and later read
                // back, as an empty string.
                command.Parameters.AddWithValue("@username", message.Username ?? "");
                command.Parameters.AddWithValue("@text", message.Text ?? "");
                // Ticks keep the time to 100 ns but not its DateTimeKind; reads rebuild the
                // DateTime with an unspecified kind.
                command.Parameters.AddWithValue("@timestamp", message.Timestamp.Ticks);
                // The enum is stored as its integer value and cast back on read, so reordering
                // MessageType members changes the meaning of stored rows.
                command.Parameters.AddWithValue("@type", (int)message.Type);
                command.Parameters.AddWithValue("@isMod", message.IsModerator ? 1 : 0);
                command.Parameters.AddWithValue("@isBlocked", message.IsBlocked ? 1 : 0);
                command.Parameters.AddWithValue("@mockCoins", message.MockCoins);
                
                command.ExecuteNonQuery();
                Log.Debug("Chat message saved: {Username}", message.Username);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving chat message");
        }
    }

    /// <summary>
    /// Returns the newest rows first, at most limit of them; in SQLite a negative limit means no
    /// limit. On an error, the list holds whatever rows were read before the error.
    /// </summary>
    public IEnumerable<ChatMessage> GetChatHistory(int limit = 100)
    {
        var messages = new List<ChatMessage>();
        try
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                
                command.CommandText = @"
                SELECT Id, Username, Text, Timestamp, Type, IsModerator, IsBlocked, MockCoins
                FROM ChatHistory
                ORDER BY Timestamp DESC
                LIMIT @limit";
                
                command.Parameters.AddWithValue("@limit", limit);
                
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Values are read by position, so this order must match the SELECT list;
                        // booleans are stored as 1 or 0 and read back by comparing with 1.
                        messages.Add(new ChatMessage
                        {
                            Id = reader.GetString(0),
                            Username = reader.GetString(1),
                            Text = reader.GetString(2),
                            Timestamp = new DateTime(reader.GetInt64(3)),
                            Type = (MessageType)reader.GetInt32(4),
                            IsModerator = reader.GetInt32(5) == 1,
                            IsBlocked = reader.GetInt32(6) == 1,
                            MockCoins = reader.GetInt32(7)
                        });
                    }
                    Log.Debug("Chat history retrieved: {Count} messages", messages.Count);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting chat history");
        }
        return messages;
    }
    
    /// <summary>
    /// The range is half-open: a message exactly at endDateExclusive is excluded, so consecutive
    /// ranges such as [Mon, Tue) and [Tue, Wed) never count a message twice. Rows come back newest
    /// first.
    /// </summary>
    public IEnumerable<ChatMessage> GetChatHistory(DateTime startDate, DateTime endDateExclusive)
    {
        var messages = new List<ChatMessage>();

        try
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT Id, Username, Text, Timestamp, Type,
                       IsModerator, IsBlocked, MockCoins
                FROM ChatHistory
                WHERE Timestamp >= @start
                  AND Timestamp < @end
                ORDER BY Timestamp DESC";
            command.Parameters.AddWithValue("@start", startDate.Ticks);
            command.Parameters.AddWithValue("@end", endDateExclusive.Ticks);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                messages.Add(new ChatMessage
                {
                    Id = reader.GetString(0),
                    Username = reader.GetString(1),
                    Text = reader.GetString(2),
                    Timestamp = new DateTime(reader.GetInt64(3)),
                    Type = (MessageType)reader.GetInt32(4),
                    IsModerator = reader.GetInt32(5) == 1,
                    IsBlocked = reader.GetInt32(6) == 1,
                    MockCoins = reader.GetInt32(7)
                });
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error reading analytics history");
        }

        return messages;
    }

    /// <summary>
    /// Removes every chat row with no filter. Unlike most writers here, it rethrows after logging,
    /// so callers learn that the delete failed.
    /// </summary>
    public void DeleteChatHistory()
    {
        try
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // Hapus permanen semua chat history
                    command.CommandText = "DELETE FROM ChatHistory";
                    var deletedRows = command.ExecuteNonQuery();
                    Log.Information("Chat history permanently deleted: {DeletedRows} rows", deletedRows);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error deleting chat history");
            throw;
        }
    }

    public void SaveDailyStat(DailyStat stat)
    {
        try
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                
                // Date is the primary key, so a stat with the same Date ticks replaces the stored
                // row; two stats for one day at different times of day are kept as two rows.
                command.CommandText = @"
                INSERT OR REPLACE INTO DailyStats 
                (Date, TotalMessages, TotalGifts, TotalIncome, FaqMatches, AiReplies, AvgResponseTime)
                VALUES (@date, @messages, @gifts, @income, @faq, @ai, @avgTime)";
                
                command.Parameters.AddWithValue("@date", stat.Date.Ticks);
                command.Parameters.AddWithValue("@messages", stat.TotalMessages);
                command.Parameters.AddWithValue("@gifts", stat.TotalGifts);
                command.Parameters.AddWithValue("@income", stat.TotalIncome);
                command.Parameters.AddWithValue("@faq", stat.FaqMatches);
                command.Parameters.AddWithValue("@ai", stat.AiReplies);
                command.Parameters.AddWithValue("@avgTime", stat.AverageResponseTime);
                
                command.ExecuteNonQuery();
                Log.Debug("Daily stat saved for {Date}", stat.Date.Date);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving daily stat");
        }
    }

    /// <summary>
    /// Searches the whole calendar day of date, from its midnight up to the next midnight, so a row
    /// stored at 14:30 matches a lookup at 09:00 on that day. When several rows fall in the day,
    /// only the first one read is returned, and the query does not fix which one that is. Null
    /// means no row was found or the read failed.
    /// </summary>
    public DailyStat? GetDailyStat(DateTime date)
    {
        try
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                
                command.CommandText = @"
                SELECT Date, TotalMessages, TotalGifts, TotalIncome, FaqMatches, AiReplies, AvgResponseTime
                FROM DailyStats
                WHERE Date >= @date AND Date < @nextDate";
                
                command.Parameters.AddWithValue("@date", date.Date.Ticks);
                command.Parameters.AddWithValue("@nextDate", date.Date.AddDays(1).Ticks);
                
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return new DailyStat
                        {
                            Date = new DateTime(reader.GetInt64(0)),
                            TotalMessages = reader.GetInt32(1),
                            TotalGifts = reader.GetInt32(2),
                            TotalIncome = reader.GetInt32(3),
                            FaqMatches = reader.GetInt32(4),
                            AiReplies = reader.GetInt32(5),
                            AverageResponseTime = reader.GetDouble(6)
                        };
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting daily stat");
        }
        return null;
    }

    public void ClearOldData(int daysToKeep = 30)
    {
        try
        {
            // The cutoff is the current UTC time minus daysToKeep; with 30, rows older than 30
            // days before now are deleted, compared as raw ticks with the stored values.
            var cutoffDate = DateTime.UtcNow.AddDays(-daysToKeep);
            
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                
                // Clear old chat history
                var command = connection.CreateCommand();
                command.CommandText = "DELETE FROM ChatHistory WHERE Timestamp < @cutoff";
                command.Parameters.AddWithValue("@cutoff", cutoffDate.Ticks);
                var chatRows = command.ExecuteNonQuery();
                
                // Clear old daily stats
                command = connection.CreateCommand();
                // The same cutoff applies to DailyStats by its Date column. The two deletes are
                // separate statements, so the first can succeed while the second fails.
                command.CommandText = "DELETE FROM DailyStats WHERE Date < @cutoff";
                command.Parameters.AddWithValue("@cutoff", cutoffDate.Ticks);
                var statRows = command.ExecuteNonQuery();
                
                Log.Information("Cleared old data: {ChatRows} chat, {StatRows} stat rows", chatRows, statRows);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error clearing old data");
        }
    }

    /// <summary>
    /// The CREATE statements use IF NOT EXISTS, so running them on every start leaves existing
    /// tables and data in place.
    /// </summary>
    private void InitializeDatabase()
    {
        try
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                
                var command = connection.CreateCommand();
                command.CommandText = @"
                CREATE TABLE IF NOT EXISTS ChatHistory (
                    Id TEXT PRIMARY KEY,
                    Username TEXT NOT NULL,
                    Text TEXT NOT NULL,
                    Timestamp INTEGER NOT NULL,
                    Type INTEGER NOT NULL,
                    IsModerator INTEGER DEFAULT 0,
                    IsBlocked INTEGER DEFAULT 0,
                    MockCoins INTEGER DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS DailyStats (
                    Date INTEGER PRIMARY KEY,
                    TotalMessages INTEGER DEFAULT 0,
                    TotalGifts INTEGER DEFAULT 0,
                    TotalIncome INTEGER DEFAULT 0,
                    FaqMatches INTEGER DEFAULT 0,
                    AiReplies INTEGER DEFAULT 0,
                    AvgResponseTime REAL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS UserPreferences (
                    Key TEXT PRIMARY KEY,
                    Value TEXT NOT NULL
                );

                CREATE INDEX IF NOT EXISTS idx_chat_timestamp ON ChatHistory(Timestamp);
                CREATE INDEX IF NOT EXISTS idx_stats_date ON DailyStats(Date);
            ";
                
                command.ExecuteNonQuery();

                // Migration ringan untuk database lama: tambah kolom yang baru ditambahkan.
                using var hasMockCoinsCommand = connection.CreateCommand();
                hasMockCoinsCommand.CommandText = "PRAGMA table_info(ChatHistory)";
                var hasMockCoins = false;
                using (var reader = hasMockCoinsCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (string.Equals(reader.GetString(1), "MockCoins", StringComparison.OrdinalIgnoreCase))
                        {
                            hasMockCoins = true;
                            break;
                        }
                    }
                }

                // Only a ChatHistory table created without MockCoins takes this path; a new
                // database already has the column from the CREATE above. Existing rows get the
                // default 0, so reading column 7 as an integer works for them too.
                if (!hasMockCoins)
                {
                    using var addMockCoins = connection.CreateCommand();
                    addMockCoins.CommandText = "ALTER TABLE ChatHistory ADD COLUMN MockCoins INTEGER DEFAULT 0";
                    addMockCoins.ExecuteNonQuery();
                    Log.Information("SQLite migration added ChatHistory.MockCoins");
                }
                
                Log.Information("Database initialized at {Path}", _dbPath);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error initializing database");
            // Rethrown so that the constructor fails rather than leaving a service whose queries
            // would hit missing tables.
            throw;
        }
    }
}
