namespace LiveAIHost.ViewModels;

/// <summary>
/// One question and answer of the knowledge base; saved as JSON in the local settings.
/// </summary>
public class FaqItem
{
    public string Question { get; set; } = string.Empty;
    public string Answer { get; set; } = string.Empty;
}
