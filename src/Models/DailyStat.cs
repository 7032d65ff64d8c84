namespace LiveAIHost.Models;

/// <summary>
/// One row of the DailyStats table.
/// </summary>
public class DailyStat
{
    public DateTime Date { get; set; }
    public int TotalMessages { get; set; }
    public int TotalGifts { get; set; }
    public int TotalIncome { get; set; }
    public int FaqMatches { get; set; }
    public int AiReplies { get; set; }
    public double AverageResponseTime { get; set; }
}
