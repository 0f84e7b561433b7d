/*
 * DNP models matched by name; Unknown and None are never matched.
 */
namespace Print.Events.Printer.PrinterInfo;

public enum DnpPrinterModelType
{
    Unknown,
    None,
    QW410,
    RX1,
    DS40,
    DS80,
    DS620,
    DS820
}
