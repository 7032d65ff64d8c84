/*
 * Local storage for chat messages and daily stats. History is read by count (default 100) or by
 * date range with an exclusive end. Data older than a day count (default 30) can be pruned.
 */
using System;
using System.Collections.Generic;
using LiveAIHost.Models;

namespace LiveAIHost.Services;

public interface ILocalStorageService
{
    void SaveChatMessage(ChatMessage message);
    IEnumerable<ChatMessage> GetChatHistory(int limit = 100);
    IEnumerable<ChatMessage> GetChatHistory(DateTime startDate, DateTime endDateExclusive);
    void DeleteChatHistory();
    void SaveDailyStat(DailyStat stat);
    DailyStat? GetDailyStat(DateTime date);
    void ClearOldData(int daysToKeep = 30);
}
