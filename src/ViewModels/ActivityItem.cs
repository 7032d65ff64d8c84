using System;

namespace LiveAIHost.ViewModels;

public class ActivityItem
{
    public string Icon { get; set; } = "•";
    public string Text { get; set; } = "";
    public DateTime Timestamp { get; set; } = DateTime.Now;

    public string TimeAgo
    {
        get => GetTimeAgo(Timestamp);
    }

    /// <summary>
    /// Buckets truncate toward zero: a 90-minute gap shows "1h ago", a 59-second gap shows
    /// "now" and a 50-hour gap shows "2d ago".
    /// </summary>
    private static string GetTimeAgo(DateTime value)
    {
        var diff = DateTime.Now - value;
        
        if (diff.TotalSeconds < 60)
            return "now";
        if (diff.TotalMinutes < 60)
            return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalHours < 24)
            return $"{(int)diff.TotalHours}h ago";
        return $"{(int)diff.TotalDays}d ago";
    }
}
