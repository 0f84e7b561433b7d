/*
 * Carries three nullable printer media values as strings, null until set.
 */
namespace Print.Events.Printer.PrinterInfo;

/// <summary>
/// Record equality compares all three fields by value.
/// </summary>
public record DnpPrinterInfo : IEquatable<DnpPrinterInfo>
{

        public string? MediaRemainingCounter;
        
        public string? MediaTypeRollWidth;
        
        public string? MediaTypeFormat;
        
}
