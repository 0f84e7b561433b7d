/*
 * Prints an image received as raw bytes to a named Windows printer, then follows the resulting
 * spooler job in the background. SendRawDataToPrinterAsync wraps PrintAndMonitorAsync. That method
 * writes the bytes to a temp PNG, reads the stored page count through the database service and
 * calls PrintImage. PrintImage builds a PrintDocument and registers a PrintPage handler that draws
 * each copy as a page, then prints and looks up the job id through WMI. When a job id is found,
 * MonitorPrintingProgressAsync runs without being awaited, polling the queue once a second for up
 * to two minutes, and may add a page through the database service once the job leaves the queue.
 * The static StartAppSettings switches decide whether anything is printed and whether a preview
 * dialog appears first.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Management;
using System.Printing;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Print.Events.DB.Entities;
using Print.Events.DB.Services;
using Print.Events.Helper;
using Print.Events.Helper.IssueReporting;
using Print.Events.UI.ErrorNotifyer;
using Serilog;
using PrinterSettings = Print.Events.Printer.Models.PrinterSettings;

namespace Print.Events.Printer.Services
{
    public class PrintRawDataService : IPrintRawDataService
    {
        /// <summary>
        /// Any job id other than -1 counts as success, so the 0 returned for virtual printers also
        /// gives true. The catch reports anything that escapes PrintAndMonitorAsync and turns it
        /// into false.
        /// </summary>
        public async Task<bool> SendRawDataToPrinterAsync(PrinterSettings requestedPrinter, byte[] rawData,
            decimal overscan)
        {
            try
            {
                var jobId = await PrintAndMonitorAsync(rawData, requestedPrinter, overscan);
                var success = jobId != NotFoundJobId;
                return success;
            }
            catch (Exception ex)
            {
                var msg = "Error printing raw data: " + ex.Message;
                ErrorNotifyer.Log(msg, requestedPrinter.OriginalName, LogIssueLevelType.Error, ex, true);
                ErrorNotifyer.FillInPrintIssues(msg, ex);
                return false;
            }
        }

        /// <summary>
        /// Used to read the printer's stored page count and to add a page once monitoring finishes.
        /// The printing and monitoring code still tests it for null before use.
        /// </summary>
        private IDbService _dbService;

        /// <summary>
        /// Both arguments are required here even though config is declared nullable. The
        /// single-argument overload leaves _config null.
        /// </summary>
        public PrintRawDataService(IDbService dbService, IConfiguration? config)
        {
            _dbService = dbService ?? throw new ArgumentNullException(nameof(dbService));
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public PrintRawDataService(IDbService dbService)
        {
            _dbService = dbService ?? throw new ArgumentNullException(nameof(dbService));
        }

        private readonly IConfiguration? _config;

        /// <summary>
        /// Returned by GetPrintJobId when no matching job is found, and by PrintAndMonitorAsync on
        /// failure.
        /// </summary>
        private const int NotFoundJobId = -1;
        private const int WaitForStartPrintingTimeoutSeconds = 10;
        private const int WaitForPrintCountMonitoringTimeoutMinutes = 2;

        /// <summary>
        /// PrintAndMonitorAsync - "main" print method, which is connected to REST API and sends RAW content to selected printer.
        /// </summary>
        /// <param name="imageData"></param>
        /// <param name="requestedPrinter"></param>
        /// <param name="overscan"></param>
        /// <returns>Returns job ID if successful, otherwise -1.</returns>
        public async Task<int> PrintAndMonitorAsync(byte[] imageData, PrinterSettings requestedPrinter, decimal overscan)
        {
            var tempImagePath = string.Empty;
            try
            {
                // Each request has its own temp file, so overlapping print calls keep their images apart.
                tempImagePath = Path.Combine(Path.GetTempPath(), $"tempImageToPrint_{Guid.NewGuid()}.png");
                File.WriteAllBytes(tempImagePath, imageData);
            }
            catch (Exception ex)
            {
                // Execution continues after a failed write. PrintDocCalculatePrintPage then throws
                // FileNotFoundException for the missing file, and the outer catch turns that into
                // -1.
                ErrorNotifyer.Log(ex.Message, "Failed to write temp image", LogIssueLevelType.Error, ex, true);
            }

            try
            {
                if (_dbService == null)
                {
                    var msg = "_dbService is null";
                    Log.Error(msg);
                    ErrorNotifyer.FillInPrintIssues(msg);
                }
                
                // With no database service, a PrinterInfo is built from the requested name and a
                // new GeneratedId, so printing goes ahead without a stored page count.
                var printerInfo = _dbService != null
                    ? await _dbService.GetByIdAsync(requestedPrinter.Id.ToString())
                    : new DB.Entities.PrinterInfo { Name = requestedPrinter.OriginalName, GeneratedId = Guid.NewGuid().ToString() };
                // The stored count is 0 when the lookup returns null. It reaches PrintImage as
                // pageIndex, where it only becomes part of the document name.
                var pagesEndToEndCount = printerInfo?.PagesCount ?? 0;

                // === PRINT ONCE TAKING INTO ACCOUNT requestedPrinter.NumberOfCopies ===
                // All copies are printed as pages of a single print job.
                Log.Information($"Sending {requestedPrinter.NumberOfCopies} copies in a single print job...");
                var jobId = PrintImage(tempImagePath, requestedPrinter, pagesEndToEndCount,
                    requestedPrinter.NumberOfCopies, overscan);

                // The virtual-printer check runs after PrintImage, so the document has already
                // been sent. 0 is returned instead of the job id, and no monitoring starts.
                if (IsVirtualPrinter(requestedPrinter.OriginalName))
                {
                    Log.Information("Detected a virtual PDF printer. Skipping job status wait.");
                    return 0;
                }

                if (jobId == NotFoundJobId)
                {
                    var msg = "Failed to print image. Job ID not found. Printer: " + requestedPrinter.Name;
                    ErrorNotifyer.Log(msg, requestedPrinter.OriginalName, LogIssueLevelType.Warning, null, true);
                    ErrorNotifyer.FillInPrintIssues(msg);
                    return jobId;
                }

                // Start the monitoring task in background (do not await) to make response back to iOS as soon as possible.
                _ = StartPrintMonitoringAsync(requestedPrinter, jobId);
                Log.Information($"Return JobId: \"{jobId}\" to send back response to iOS app.");
                return jobId;
            }
            catch (Exception ex)
            {
                var msg = "Error during printing: " + ex.Message + ", printer: " + requestedPrinter.OriginalName;
                ErrorNotifyer.Log(msg, nameof(PrintAndMonitorAsync), LogIssueLevelType.Error, null, true);
                ErrorNotifyer.FillInPrintIssues(msg, ex);
                return NotFoundJobId;
            }
            finally
            {
                // Runs after PrintImage has returned, by which time the PrintDocument has printed
                // and been disposed.
                try
                {
                    if (File.Exists(tempImagePath))
                        File.Delete(tempImagePath);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex,
                        "Error: " + ex.Message + ". Failed to delete temp file: {tempImagePath}");
                }
            }
        }

        /// <summary>
        /// Wraps the monitoring loop so its exceptions are reported rather than lost in the
        /// unobserved task. A cancellation ends it silently.
        /// </summary>
        private async Task StartPrintMonitoringAsync(PrinterSettings requestedPrinter, int jobId)
        {
            try
            {
                // Total timeout for monitoring (2 minutes).
                var timeout = TimeSpan.FromMinutes(WaitForPrintCountMonitoringTimeoutMinutes);

                // Monitoring is performed inside a background task so as not to block the response.
                await MonitorPrintingProgressAsync(requestedPrinter, jobId, timeout);
            }
            catch (OperationCanceledException)
            {
                // Monitoring was cancelled
                return;
            }
            catch (Exception ex)
            {
                // Unwrap a RuntimeWrappedException to get the actual exception
                var rwe = ex as System.Runtime.CompilerServices.RuntimeWrappedException;
                // Non-Exception objects thrown from other languages arrive wrapped in
                // RuntimeWrappedException. Its WrappedException is used when it is an Exception;
                // otherwise actualException is null and the message part stays empty.
                var actualException = rwe != null ? rwe.WrappedException as Exception : ex;
                var msg = "Error in background Print Count Monitoring task: " + actualException?.Message + ", printer: " + requestedPrinter.OriginalName;
                ErrorNotifyer.Log(msg, "Error in background Print Count Monitoring task", LogIssueLevelType.Error,
                    actualException, true);
                ErrorNotifyer.FillInPrintIssues(msg, actualException);
            }
        }

        /// <summary>Unwraps wrapper exceptions (RuntimeWrappedException, Reflection, etc.) to correctly read inner messages and stack traces.</summary>
        private static Exception UnwrapException(Exception ex)
        {
            // Recurses through AggregateException (first inner exception only),
            // TargetInvocationException and TypeInitializationException. For example, an
            // AggregateException holding a TargetInvocationException around an IOException yields
            // the IOException. Any other exception is returned unchanged.
            if (ex is System.Runtime.CompilerServices.RuntimeWrappedException rwe)
                return rwe.WrappedException as Exception ?? ex;

            // TargetInvocationException / AggregateException - internal reflection wrappers
            if (ex is AggregateException ae && ae.InnerExceptions?.Count > 0)
                return UnwrapException(ae.InnerExceptions[0]);
            if (ex is System.Reflection.TargetInvocationException or TypeInitializationException)
                return ex.InnerException != null ? UnwrapException(ex.InnerException) : ex;

            return ex;
        }

        private bool IsVirtualPrinter(string printerName)
        {
            // Add keywords used by your virtual PDF printers as needed
            var pdfKeywords = new[] { "PDF", "Microsoft Print to PDF", "CutePDF", "Adobe PDF", "Generic", "OneNote", "XPS" };
            // Case-insensitive substring match against the printer name, so "Microsoft Print to
            // PDF" or any name containing "xps" counts as virtual.
            return pdfKeywords.Any(keyword => printerName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Polls the queue once a second until the job vanishes or the timeout passes.
        /// needToAddCount latches true on any poll where the job state qualifies. The page is added
        /// only if the loop ended by break before endTime, so a run that reaches the timeout adds
        /// nothing.
        /// </summary>
        private async Task MonitorPrintingProgressAsync(PrinterSettings requestedPrinter, int jobId, TimeSpan timeout)
        {
            Log.Information("Start Print Count Monitoring in background task.");
            var endTime = DateTime.Now.Add(timeout);

            var lastPrintedPages = 0;
            var isJobStillInTheQueue = true;
            var needToAddCount = false;
            var numberOfPagesPrinted = 0;

            Log.Information($"Monitoring print job {jobId} for up to {timeout.TotalMinutes} minutes...");

            // reduce ui update timer to 1000 ms to check monitor watch data more frequently
            var origUiUpdateRate = StartAppSettings.UiUpdateRate;
            // This is an app-wide setting; the saved value is put back after the loop.
            StartAppSettings.UiUpdateRate = 1000;
            // These two flags limit logging to the first PrintQueueException and the first other
            // exception of this run, since the loop could otherwise repeat them every second.
            var IsPrintQueueExceptionOccured = false;
            var IsErrorMonitoringPrintJoib = false;
            
            while (DateTime.Now < endTime)
            {
                try
                {
                    PrintSystemJobInfo? job = null;
                    // A new PrintServer and PrintQueue are opened on every poll and disposed at
                    // the end of the block, so each poll reads the spooler's current state.
                    try
                    {
                        using PrintServer printServer = new PrintServer();
                        using PrintQueue printQueue = new PrintQueue(printServer, requestedPrinter.OriginalName);
                        if (printQueue == null)
                        {
                            break;
                        }

                        printQueue.Refresh();
                        var jobInfos = printQueue.GetPrintJobInfoCollection();
                        if (jobInfos != null)
                            job = jobInfos.FirstOrDefault(j => j.JobIdentifier == jobId);

                       
                    }
                    catch (PrintQueueException ex)
                    {
                        if (!IsPrintQueueExceptionOccured)
                        {
                            ErrorNotifyer.Log(ex.Message + ", printer: " + requestedPrinter.OriginalName, "MonitorPrintingProgressAsync error", LogIssueLevelType.Error, ex, true);
                            IsPrintQueueExceptionOccured = true;
                        }

                        // The job may still be queued, so the next poll looks for it again.
                        await Task.Delay(1000, CancellationToken.None);
                        // continue skips the delay at the bottom of the loop, so a failing poll
                        // still waits only one second before the next try.
                        continue;
                    }
                    if (job == null)
                    {
                        Log.Information($"JobId {jobId} - is not found in print queue.");
                        isJobStillInTheQueue = false;
                        break;
                    }

                    numberOfPagesPrinted = job.NumberOfPagesPrinted;
                    // This fix added because NumberOfPagesPrinted always == 0 (Microsoft feature )
                    job.Refresh();
                    // Qualifies when the job is being deleted, or when it is not in the state
                    // "retained but neither completed, deleted, printed nor printing". For
                    // example, a job that is printing, or one that is not retained, sets the flag.
                    if (job != null && (!(!job.IsCompleted && !job.IsDeleted && job.IsRetained && !job.IsPrinted && !job.IsPrinting) || job.IsDeleting))
                    {
                        // Without a database service the count cannot be stored, so the error is
                        // reported on each qualifying poll and the flag stays false.
                        if (_dbService == null)
                        {
                            var msg = "Error monitoring print job: dbService is null";
                            ErrorNotifyer.Log(msg, "dbService is null", LogIssueLevelType.Error, null, true);
                            ErrorNotifyer.FillInPrintIssues(msg);
                        }
                        else
                        {
                            needToAddCount = true;
                        }
                    }

                    job = null;
                }
                catch (Exception ex)
                {
                    if (!IsErrorMonitoringPrintJoib)
                    {
                        var msg = "Error monitoring print job: " + ex.Message;
                        ErrorNotifyer.Log(msg, requestedPrinter.OriginalName, LogIssueLevelType.Error, null, true);
                        ErrorNotifyer.FillInPrintIssues(msg, ex);
                        IsErrorMonitoringPrintJoib = true;
                    }
                }

                await Task.Delay(1000, CancellationToken.None);
            }

            // The time test is true only when the loop ended through a break.
            if (needToAddCount && DateTime.Now < endTime)
            {
                try
                {
                    // needToAddCount is set only with a database service.
                    await _dbService!.AddPageAsync(new PrinterSettings
                        { Name = requestedPrinter.Name, NumberOfCopies = requestedPrinter.NumberOfCopies, Id = requestedPrinter.Id });
                }
                catch (Exception ex)
                {
                    ErrorNotifyer.Log(ex.Message, requestedPrinter.OriginalName, LogIssueLevelType.Error, null, true);
                    ErrorNotifyer.FillInPrintIssues(ex.Message, ex);
                }

                Log.Information($"Job {jobId} consider as printed.");
            }

            // Reached on every path out of the loop, since errors from AddPageAsync are caught
            // above.
            StartAppSettings.UiUpdateRate = origUiUpdateRate;
            Log.Warning($"Print job {jobId} monitoring timeout reached. Stopping tracking.");
        }

        /// <summary>
        /// Copies stays at 1 because copies are produced as extra pages by the PrintPage handler.
        /// Returns null when PrinterSettings.IsValid reports that the name is not a usable printer,
        /// and PrintImage then returns -1.
        /// </summary>
        private PrintDocument? CreatePrintDoc(string originalPrinterName)
        {
            var printDoc = new PrintDocument { PrinterSettings = { PrinterName = originalPrinterName, Copies = 1 } };
            if (printDoc.PrinterSettings == null || !printDoc.PrinterSettings.IsValid)
            {
                ErrorNotifyer.Log("Failed to create PrintDocument for printer: " + originalPrinterName,
                    originalPrinterName, LogIssueLevelType.Warning, null, true);
                ErrorNotifyer.FillInPrintIssues("Failed to create PrintDocument for printer: " + originalPrinterName);
                return null;
            }

            return printDoc;
        }

        /// <summary>
        /// Exposes the private PrintImage with the same arguments and result.
        /// </summary>
        public int InvokePrintImageForTest(string path, PrinterSettings printer, int page, int copies, decimal overscan)
        {
            return PrintImage(path, printer, page, copies, overscan);
        }

        /// <summary>
        /// Returns the job id found through WMI after printing, or -1 when no document could be
        /// created or no job was found. printDoc is disposed when this method returns, which also
        /// disposes the loaded image through the Disposed handler added in
        /// PrintDocCalculatePrintPage.
        /// </summary>
        private int PrintImage(string imagePath, PrinterSettings requestedPrinter, int pageIndex, int totalCopies,
            decimal overscan)
        {
            // Initialize a variable to hold the print job ID.
            var jobId = NotFoundJobId;

            // Initialize a flag to check if the requested printer's paper size is existing.
            var isPaperSizeExisting = false;

            // Try to create a PrintDocument using the printer specified in requestedPrinter.PrinterName.
            // If the printer does not exist or fails verification, the method logs an error and returns -1.
            using var printDoc = CreatePrintDoc(requestedPrinter.OriginalName);

            if (printDoc == null)
                return jobId;

            LogPrintDocumentSettings(printDoc);

            // Check if the printer's current paper name (e.g., "4x6") is found within any of the supported paper sizes.
            if (printDoc.DefaultPageSettings.PaperSize.PaperName.Equals(requestedPrinter.OriginalCurrentPaperName))
            {
                // If found, mark that the paper size is identified for further processing.
                isPaperSizeExisting = true;

                // If ParsedPaperWidth/Height are not set (=0), attempt to parse PaperName into dimensions.
                if (requestedPrinter.ParsedPaperWidth <= 0)
                {
                    var msg = "requestedPrinter.ParsedPaperWidth <= 0, try to fix it with call of ResolveNotParsedPaperDimensions()";
                    ErrorNotifyer.Log(msg, "requestedPrinter.ParsedPaperWidth <= 0", LogIssueLevelType.Warning, null, true);
                    PrinterHelper.ResolveNotParsedPaperDimensions(requestedPrinter, printDoc);
                }
            }
            else
            {
                // The paper name comparison above is exact and case-sensitive. When it fails, only
                // photo printers get a second chance: the helper may set isPaperSizeExisting
                // through ref. For other printers the flag stays false.
                if (requestedPrinter.IsPhotoPrinter)
                {
                    PrinterHelper.ResolvePhotoPrinterPaperDimensions(requestedPrinter, printDoc, ref isPaperSizeExisting);
                }
            }

            // Calculate print area adjustments, load the image, and set up the print page event.
            PrintDocCalculatePrintPage(printDoc, requestedPrinter, imagePath, totalCopies, overscan, isPaperSizeExisting);

            // Send the document to the printer.
            Print(printDoc, requestedPrinter, pageIndex);

            // Retrieve the print job ID associated with the printer.
            jobId = GetPrintJobId(requestedPrinter.OriginalName);

            // Return the print job ID.
            return jobId;
        }

        /// <summary>
        /// Sends the document only when IsPrintingEnabled is set. Otherwise nothing is printed,
        /// though PrintImage still searches WMI for a job. For example, paper "4x6", current paper
        /// "4x6" and page index 12 give the name "Doc_4x6_4x6_12".
        /// </summary>
        private void Print(PrintDocument printDoc, PrinterSettings requestedPrinter, int pageIndex)
        {
            // Set the document name from the paper names and the page index.
            printDoc.DocumentName = $"Doc_{printDoc.DefaultPageSettings.PaperSize.PaperName}_{requestedPrinter.CurrentPaperName}_{pageIndex}";

            if (StartAppSettings.IsPrintingEnabled)
            {
                LogPrinterSettings(requestedPrinter);
                var isPrintPreviewEnabled = StartAppSettings.Printers.Contains(requestedPrinter.OriginalName);
                // The helper takes printDoc by ref, so it can change or replace the document
                // before printing.
                if (requestedPrinter.Is2inchCut)
                {
                    PrinterHelper.SetCut2InchSafe(ref printDoc, requestedPrinter.OriginalName, true);
                }

                // Show a print preview dialog when preview is enabled.
                if (StartAppSettings.IsPreviewEnabled)
                {
                    using PrintPreviewDialog printPreviewDialog = new PrintPreviewDialog();
                    printPreviewDialog.Document = printDoc;
                    // The controller is saved before the modal dialog and put back after it, so
                    // the real Print() call uses the document's own controller. ShowDialog blocks
                    // this thread until the dialog closes.
                    var printController = printDoc.PrintController;
                    printPreviewDialog.ShowDialog();
                    printDoc.PrintController = printController;
                }

                // Synchronous: the PrintPage handler runs for every page before this call returns.
                printDoc.Print();
            }
        }

        /// <summary>
        /// Only loads the image and registers handlers; drawing happens later, inside
        /// printDoc.Print(). Throws FileNotFoundException when the image file is missing.
        /// </summary>
        private void PrintDocCalculatePrintPage(PrintDocument printDoc, PrinterSettings requestedPrinter, string imagePath,
            int totalCopies, decimal overscan, bool isPaperSizeExisting)
        {
            // Validate the image file exists.
            if (!File.Exists(imagePath))
            {
                var msg = "Image file does not exist at path: " + imagePath;
                var fe = new FileNotFoundException(msg);
                ErrorNotifyer.Log(msg, "Image file does not exist", LogIssueLevelType.Error, fe, true);
                ErrorNotifyer.FillInPrintIssues(msg);
                throw fe;
            }

            // Create a reference to the image we are printing,
            // and a rectangle to specify the print area on the page.
            int currentPage = 0;
            Image loadedImage;
            // Use the paper size as the print area.
            var rect = new Rectangle(0, 0, printDoc.DefaultPageSettings.PaperSize.Width,
                printDoc.DefaultPageSettings.PaperSize.Height);

            // The file is read into memory first, so the image does not depend on the temp file.
            // That file is deleted in PrintAndMonitorAsync's finally block while the image is
            // still in use. GDI+ reads the stream for the image's lifetime, so it stays open.
            var imageBytes = File.ReadAllBytes(imagePath);
            loadedImage = Image.FromStream(new MemoryStream(imageBytes));
            // The image lives as long as the document and is disposed with it when PrintImage's
            // using block ends.
            printDoc.Disposed += (sender, e) => loadedImage.Dispose();

            // The preview runs the document once before the print, so the count starts again each run.
            printDoc.BeginPrint += (sender, e) => currentPage = 0;
            printDoc.PrintPage += (sender, e) =>
            {
                var image = loadedImage;
                // Returning without setting HasMorePages leaves it false, so the job ends after
                // this page.
                if (e.Graphics == null)
                {
                    var msg = "Graphics object is null. Printer: " + requestedPrinter.Name;
                    ErrorNotifyer.Log(msg, "Graphics object Error", LogIssueLevelType.Error, null, true);
                    ErrorNotifyer.FillInPrintIssues(msg);
                    return;
                }

                if (image == null)
                {
                    var msg = "Image object is null. Printer: " + requestedPrinter.Name;
                    ErrorNotifyer.Log(msg, "Image object is null", LogIssueLevelType.Error, null, true);
                    ErrorNotifyer.FillInPrintIssues(msg);
                    return;
                }

                Log.Information($"Current Image Width X Height: {image.Width} X {image.Height}");
                Log.Information($"Current PaperSize Width X Height: {printDoc.DefaultPageSettings.PaperSize.Width} X {printDoc.DefaultPageSettings.PaperSize.Height}");

                // Non-photo printers get the image at its pixel width and height, used as page
                // units and anchored at the top-left, with no scaling to the paper.
                if (!requestedPrinter.IsPhotoPrinter)
                {
                    Log.Information("Selected printer is detected as not Photo Printer - it has usual A4 paper size");
                    // Draw image directly - no resize needed
                    e.Graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
                }
                else
                {
                    Log.Information("Proceed image preparation for Photo Printer");
                    // Resize/scale image to fit the paper size.
                    Rectangle drawImageRect;
                    if (isPaperSizeExisting)
                    {
                        Log.Information("Target paper size was found and assigned.");
                        // A square image counts as portrait here because the comparison is strict.
                        bool isImageLandscape = image.Width > image.Height;
                        bool isPageLandscape = printDoc.DefaultPageSettings.PaperSize.Width > printDoc.DefaultPageSettings.PaperSize.Height;

                        if (isImageLandscape != isPageLandscape)
                        {
                            Log.Information("Image aspect Ration is not matching selected paper aspect ratio.");
                            Log.Information($"ImageLandscape: {isImageLandscape}, vs PaperLandscape: {isPageLandscape}.");
                            // RotateFlip changes the shared loadedImage itself. On later copies,
                            // and on the print run after a preview, the image already matches the
                            // page and is not rotated again.
                            image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                            Log.Information("Image was rotated 90 degrees.");
                            Log.Information($"Current Image Width X Height: {image.Width} X {image.Height}");
                            Log.Information($"Current PaperSize Width X Height: {printDoc.DefaultPageSettings.PaperSize.Width} X {printDoc.DefaultPageSettings.PaperSize.Height}");
                        }
                        else
                        {
                            Log.Information(
                                "Image aspect ratio matches selected paper aspect ratio. Do not need rotation.");
                        }
                    }

                    // Runs for every photo printer, even when no paper size was matched. The
                    // rectangle depends on the parsed paper dimensions and the paper size, not on
                    // the image size.
                    drawImageRect = CalculatePhotoPrintRect(requestedPrinter, overscan, rect);

                    Log.Information(
                        $"DrawImageRect offset [X, Y]: [{drawImageRect.X}, {drawImageRect.Y}]");
                    Log.Information($"DrawImageRect [Width x Height]: [{drawImageRect.Width} x {drawImageRect.Height}]");
                    Log.Information("Print image with current rect settings.");
                    try
                    {
                        // A drawing failure is logged, but the page is still counted below.
                        e.Graphics.DrawImage(image, drawImageRect);
                    }
                    catch (Exception ex)
                    {
                        ErrorNotifyer.Log("Error: " + ex.Message, "DrawImage() - Failed", LogIssueLevelType.Error, ex, true);
                    }
                }

                // Counts pages within this run. For example, totalCopies 3 gives HasMorePages true
                // after pages 1 and 2 and ends after page 3. A totalCopies of 0 or less still
                // prints one page.
                currentPage++;
                e.HasMorePages = currentPage < totalCopies;
            };
        }

        /// <summary>
        /// Swaps the parsed width and height in place when they describe landscape but the paper
        /// rectangle is portrait; for example, parsed 6 by 4 with a 400 by 600 rect becomes 4 by 6.
        /// The opposite mismatch is left alone. Because it changes the caller's object,
        /// CalculatePhotoPrintRect can ignore the return value.
        /// </summary>
        private PrinterSettings FixIfReversedParsedDimensions(PrinterSettings requestedPrinter, Rectangle rect)
        {
            if (requestedPrinter.ParsedPaperWidth > requestedPrinter.ParsedPaperHeight && rect.Width < rect.Height)
            {
                var tmpPaperWidth = requestedPrinter.ParsedPaperWidth;
                requestedPrinter.ParsedPaperWidth = requestedPrinter.ParsedPaperHeight;
                requestedPrinter.ParsedPaperHeight = tmpPaperWidth;
            }

            return requestedPrinter;
        }

        /// <summary>
        /// Scales the parsed dimensions by (100 + overscan) and compares them with the paper
        /// rectangle. A target at least as large as the paper trims nothing, so the draw rect fills
        /// the paper from 0,0. A smaller target shrinks the size by the difference and offsets it
        /// by 1.2 times half the difference. Example: parsed width 4, overscan -5 and rect width
        /// 400 give target 380, trim 20, x 12, width 380. With overscan 2 the target is 408, which
        /// exceeds 400, so x is 0 and width 400.
        /// </summary>
        private Rectangle CalculatePhotoPrintRect(PrinterSettings requestedPrinter,
            decimal overscan, Rectangle rect)
        {
            // Only a warning is logged, and the calculation continues. A width of 0 makes the trim
            // equal the full rect width, so the draw width falls back to rect.Width while x
            // becomes 0.6 times it; for example, x is 240 for a 400-wide rect.
            if (requestedPrinter.ParsedPaperWidth <= 0)
            {
                var msg = "ParsedPaperWidth is wrong - current PaperName should be parsed successfully";
                ErrorNotifyer.Log(msg, requestedPrinter.Name, LogIssueLevelType.Warning, null, true);
            }

            FixIfReversedParsedDimensions(requestedPrinter, rect);

            var targetPrintImageWidth = (decimal)requestedPrinter.ParsedPaperWidth * (100 + overscan);
            var targetPrintImageHeight = (decimal)requestedPrinter.ParsedPaperHeight * (100 + overscan);
            var widthToTrunc = targetPrintImageWidth > rect.Width
                ? 0
                : Math.Abs(rect.Width - targetPrintImageWidth);
            var heightToTrunc = targetPrintImageHeight > rect.Height
                ? 0
                : Math.Abs(rect.Height - targetPrintImageHeight);
            var x = 1.2M * widthToTrunc / 2;
            var y = 1.2M * heightToTrunc / 2;
            // The (int) cast truncates the decimal trim. If subtracting it would leave zero or
            // less, the full rect dimension is used.
            var drawImageWidth = rect.Width - (int)widthToTrunc > 0 ? rect.Width - (int)widthToTrunc : rect.Width;
            var drawImageHeight = rect.Height - (int)heightToTrunc > 0 ? rect.Height - (int)heightToTrunc : rect.Height;
            var drawImageRect = new Rectangle((int)x, (int)y, drawImageWidth, drawImageHeight);
            return drawImageRect;
        }

        /// <summary>
        /// Logs each requested printer setting just before printing, when printing is enabled.
        /// </summary>
        private void LogPrinterSettings(PrinterSettings requestedPrinter)
        {
            Log.Information("Printer Name: " + requestedPrinter.Name);
            Log.Information("Printer Original Name: " + requestedPrinter.OriginalName);
            Log.Information($"Printer Id: {requestedPrinter.Id}");
            Log.Information("Current Paper Name: " + requestedPrinter.CurrentPaperName);
            Log.Information("Original Current Paper Name: " + requestedPrinter.OriginalCurrentPaperName);
            Log.Information($"Is 2inch Cut: {requestedPrinter.Is2inchCut}");
            Log.Information($"Number Of Copies: {requestedPrinter.NumberOfCopies}");
            Log.Information("Driver Name: " + requestedPrinter.DriverName);
            Log.Information("Media Remaining: " + requestedPrinter.RemainingMediaAmount);
            Log.Information("Media Type: " + requestedPrinter.MediaType);
            Log.Information($"DNP Printer Model Type: {requestedPrinter.DnpPrinterModelType}");
        }

        /// <summary>
        /// Queries WMI for print jobs whose Name contains the printer name and returns the highest
        /// id that belongs exactly to that printer. Returns -1 when nothing matches or the query
        /// fails.
        /// </summary>
        private int GetPrintJobId(string printerName)
        {
            var newestJobId = NotFoundJobId;
            try
            {
                // Backslashes and single quotes are escaped so the name can sit inside the quoted
                // WQL string. For example, \\host\printer becomes \\\\host\\printer.
                var escapedPrinterName = printerName.Replace("\\", "\\\\").Replace("'", "\\'");
                using var searcher = PrinterHelper.CreateWmiSearcher($"SELECT * FROM Win32_PrintJob WHERE Name LIKE '%{escapedPrinterName}%'", 30);

                foreach (ManagementObject queueItem in searcher.Get())
                {
                    var nameProperty = queueItem["Name"]?.ToString();
                    if (nameProperty != null)
                    {
                        var parts = nameProperty.Split(',');
                        // Win32_PrintJob names have the form "printer, id". The LIKE filter is
                        // loose, so the printer part must match the full name exactly. parts[1]
                        // keeps its leading space, which int.Parse allows by default. Earlier jobs
                        // may still be queued, so the newest (highest) id is taken.
                        if (parts.Length >= 2 && parts[0] == printerName)
                        {
                            newestJobId = Math.Max(newestJobId, int.Parse(parts[1], CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var msg = $"Error retrieving job ID via WMI: " + ex.Message;
                ErrorNotifyer.Log(msg, printerName, LogIssueLevelType.Error, ex, true);
                ErrorNotifyer.FillInPrintIssues(msg, ex);
            }

            return newestJobId;
        }

        /// <summary>
        /// Logs the document's printer and default page settings, including margins and printable
        /// area, as they stand before the paper checks.
        /// </summary>
        private void LogPrintDocumentSettings(PrintDocument printDoc)
        {
            Log.Information($"PrinterSettings PrinterName: " + printDoc.PrinterSettings.PrinterName);
            Log.Information($"PrinterSettings PrintFileName: " + printDoc.PrinterSettings.PrintFileName);
            Log.Information($"PrinterSettings Copies: {printDoc.PrinterSettings.Copies}");
            Log.Information(
                $"DefaultPageSettings.PrinterResolution: {printDoc.DefaultPageSettings.PrinterResolution}");
            Log.Information(
                $"DefaultPageSettings Bounds.Location: {printDoc.PrinterSettings.DefaultPageSettings.Bounds.Location}");
            Log.Information(
                $"DefaultPageSettings Bounds.Left: {printDoc.PrinterSettings.DefaultPageSettings.Bounds.Left}");
            Log.Information(
                $"DefaultPageSettings Bounds.Right: {printDoc.PrinterSettings.DefaultPageSettings.Bounds.Right}");
            Log.Information(
                $"DefaultPageSettings Bounds.Top: {printDoc.PrinterSettings.DefaultPageSettings.Bounds.Top}");
            Log.Information(
                $"DefaultPageSettings Bounds.Bottom: {printDoc.PrinterSettings.DefaultPageSettings.Bounds.Bottom}");
            Log.Information(
                $"DefaultPageSettings HardMarginX: {printDoc.PrinterSettings.DefaultPageSettings.HardMarginX}");
            Log.Information(
                $"DefaultPageSettings HardMarginY: {printDoc.PrinterSettings.DefaultPageSettings.HardMarginY}");
            Log.Information(
                $"DefaultPageSettings Landscape: {printDoc.PrinterSettings.DefaultPageSettings.Landscape}");
            Log.Information($"DefaultPageSettings Margins: {printDoc.PrinterSettings.DefaultPageSettings.Margins}");
            Log.Information(
                $"DefaultPageSettings PrintableArea: {printDoc.PrinterSettings.DefaultPageSettings.PrintableArea}");
        }
    }
}
