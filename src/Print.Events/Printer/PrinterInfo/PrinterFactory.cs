/*
 * Maps a printer model to the PrinterInfoBase subclass that reads its media status. DS40 and DS80
 * share one class, and any other model, Unknown included, throws NotSupportedException.
 */
namespace Print.Events.Printer.PrinterInfo
{
    internal static class PrinterFactory
    {
        public static PrinterInfoBase Create(DnpPrinterModelType printerModel)
        {
            return printerModel switch
            {
                DnpPrinterModelType.QW410 => new PrinterInfoQW410(),
                DnpPrinterModelType.RX1 => new PrinterInfoRX1(),
                DnpPrinterModelType.DS40 => new PrinterInfoDS4080(),
                DnpPrinterModelType.DS80 => new PrinterInfoDS4080(),
                DnpPrinterModelType.DS620 => new PrinterInfoDS620(),
                DnpPrinterModelType.DS820 => new PrinterInfoDS820(),
                _ => throw new NotSupportedException($"Printer {printerModel} not supported")
            };
        }
    }
}
