namespace Print.Events.DB.Entities;

/// <summary>
/// A row per listed printer entry: its generated Id and the pages printed on it.
/// </summary>
public class PrinterInfo
{
    public string GeneratedId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public int PagesCount { get; set; }
}
