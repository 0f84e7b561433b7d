/*
 * Runs the printer listing and printing paths end to end against real CUPS queues. Each test gets
 * a new PrinterService over a real DbService and a PrintRawDataService built from an empty
 * configuration; printer data comes in through WMI queries. Printed output is checked by reading
 * the PostScript files that the DS620 queue writes. The tests share the static StartAppSettings,
 * the CUPS queues and ErrorNotifyer's issue list, so the assembly turns off xUnit parallelization
 * and the constructor resets the switches before each test. Printing tests wait for the queue to
 * empty and compare the job folder before and after, so a job left by another test is not taken
 * for theirs.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Print.Events.DB.Entities;
using Print.Events.DB.Services;
using Print.Events.Helper;
using Print.Events.Printer.Models;
using Print.Events.Printer.Models.Enums;
using Print.Events.Printer.Services;
using Print.Events.UI.ErrorNotifyer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Print.Events.Tests;

/// <summary>
/// The printer jobs through PrinterService as the program joins it, against the stand-in printers
/// that stubs/setup.sh adds: DS620 (DNP-like, dnpusb backend), Office and PDF.
/// </summary>
public class PrinterJobsTests
{
    /// <summary>
    /// The DS620 queue leaves each job here as jobs/job-&lt;id&gt;.ps, and the tests read these
    /// files to see what was actually printed.
    /// </summary>
    private const string StandInState = "/var/spool/dnp-standin";
    private readonly PrinterService _printerService;

    /// <summary>
    /// xUnit creates a new instance for each test, so this constructor runs before every test.
    /// Because StartAppSettings is static, it undoes switches that an earlier test turned on, such
    /// as Is2inchCutEnabled, HideVirtualPrinters or IsPreviewEnabled.
    /// </summary>
    public PrinterJobsTests()
    {
        StartAppSettings.IsShowNonPhotoPrinters = false;
        StartAppSettings.HideVirtualPrinters = false;
        StartAppSettings.Is2inchCutEnabled = false;
        StartAppSettings.IsPrintingEnabled = true;
        StartAppSettings.IsPreviewEnabled = false;
        var db = new DbService();
        _printerService = new PrinterService(new PrintRawDataService(db, new ConfigurationBuilder().Build()), db);
    }

    /// <summary>
    /// Runs a CUPS command such as cupsdisable with the queue name and blocks until it exits, so
    /// the next listing sees the queue after the change.
    /// </summary>
    private static void Lp(string command, string printer) => Process.Start(command, printer)!.WaitForExit();

    /// <summary>
    /// Gives an empty array while the jobs folder does not exist yet, so a snapshot taken before
    /// any job was printed still works with Except.
    /// </summary>
    private static string[] JobFiles() =>
        Directory.Exists(StandInState + "/jobs") ? Directory.GetFiles(StandInState + "/jobs", "*.ps") : Array.Empty<string>();

    /// <summary>A JPEG of the given width and 2/3 of it as height (600 x 400), as the iOS app uploads it.</summary>
    internal static byte[] Jpeg(int width = 600)
    {
        // The height uses integer division: 600 gives 400, 300 gives 200 and 150 gives 100.
        using var image = new Bitmap(width, width * 2 / 3);
        using var jpeg = new MemoryStream();
        image.Save(jpeg, ImageFormat.Jpeg);
        return jpeg.ToArray();
    }

    /// <summary>
    /// Polls Win32_PrintJob every 500 ms for at most 60 rounds, about 30 s, and then returns even
    /// if jobs remain. That row set holds only jobs that are not finished, so an empty result means
    /// the queue has drained.
    /// </summary>
    private static async Task WaitForEmptyQueueAsync()
    {
        for (var i = 0; i < 60 && (await PrinterHelper.GetWmiResultsAsync("SELECT * FROM Win32_PrintJob")).Count > 0; i++)
            await Task.Delay(500);
    }

    /// <summary>
    /// A photo printer gives one entry for each paper of its queue, named after the queue and the
    /// paper text. A prefixed paper such as "PR (6x4)" keeps its prefix in the entry name.
    /// </summary>
    [Fact]
    public void PhotoPrinterIsListedOncePerPaperWithItsMediaAndStatus()
    {
        var printers = _printerService.GetPrintersForiOS();

        // Office and PDF are missing from this list because the constructor leaves
        // IsShowNonPhotoPrinters off.
        Assert.Equal(new[] { "DS620 (6x4)", "DS620 PR (6x4)", "DS620 (7x5)", "DS620 (8x6)" }, printers.Select(p => p.Name));
        var sixByFour = printers[0];
        // RemainingMediaAmount is a string that must hold a positive count.
        Assert.True(int.Parse(sixByFour.RemainingMediaAmount) > 0);
        Assert.Equal(("6x4", StatusType.Ready, Printer.PrinterInfo.DnpPrinterModelType.DS620),
            (sixByFour.MediaType, sixByFour.Status, sixByFour.DnpPrinterModelType));
        // The parsed sizes are inches in the order the paper name gives them, and
        // OriginalCurrentPaperName keeps the paper text exactly as the queue reports it.
        Assert.Equal((6d, 4d, "(6x4)"), (sixByFour.ParsedPaperWidth, sixByFour.ParsedPaperHeight, sixByFour.OriginalCurrentPaperName));
        // Every entry has its own Id even though all of them belong to the one DS620 queue,
        // because the Id follows the paper.
        Assert.Equal(printers.Count, printers.Select(p => p.Id).Distinct().Count());
    }

    /// <summary>
    /// Only GetAsync's entries flagged Is2inchCut are checked, and only after the switch is turned
    /// on.
    /// </summary>
    [Fact]
    public async Task TwoInchStripEntriesFollowTheWhitelistWhenEnabled()
    {
        StartAppSettings.Is2inchCutEnabled = true;

        var strips = (await _printerService.GetAsync()).Where(p => p.Is2inchCut).ToList();

        // Exactly two strip entries appear, one for each 6x4 paper. The 7x5 and 8x6 papers give
        // none, matching the whitelist rules in PrinterRulesTests.
        Assert.Equal(new[] { "DS620 (2-2x6)", "DS620 PR (2-2x6)" }, strips.Select(p => p.Name));
        // Each part is 6 by 2 inches: the 4-inch side of a 6x4 sheet is cut in two, as
        // AmountOfParts(4) == 2 shows.
        Assert.Equal((6d, 2d), (strips[0].PartWidth, strips[0].PartHeight));
    }

    /// <summary>
    /// InitPrinters is read twice, before and after HideVirtualPrinters is set. Hiding virtual
    /// printers drops PDF but keeps the real office printer and the photo entries.
    /// </summary>
    [Fact]
    public void DisplaySettingsShowOfficeAndHideVirtualPrinters()
    {
        StartAppSettings.IsShowNonPhotoPrinters = true;
        var all = _printerService.InitPrinters().Select(p => p.Name).ToList();
        StartAppSettings.HideVirtualPrinters = true;
        var real = _printerService.InitPrinters().Select(p => p.Name).ToList();

        Assert.Contains("Office", all);
        Assert.Contains("PDF", all);
        Assert.Contains("Office", real);
        Assert.DoesNotContain("PDF", real);
        Assert.Contains("DS620 (6x4)", real);
    }

    [Fact]
    public void DisabledQueueIsListedOffline()
    {
        // Checks that the queue starts out enabled, so the Offline seen below comes from this
        // test's cupsdisable.
        Assert.NotEqual("Offline", _printerService.GetPrintersForiOS().First().CombinedErrorState);
        // cupsdisable stops the queue. CUPS then reports it as stopped, which the WMI rows show as
        // offline and which the service lists as Offline.
        Lp("cupsdisable", "DS620");
        try
        {
            var printer = _printerService.GetPrintersForiOS().First();
            Assert.Equal((StatusType.Offline, "Offline"), (printer.Status, printer.CombinedErrorState));
        }
        finally
        {
            // Re-enables the queue in finally, so later tests get a working DS620 even when an
            // assertion fails.
            Lp("cupsenable", "DS620");
        }
    }

    [Fact]
    public async Task UploadedImageIsPrintedOnTheChosenPaperAndUsesUpMedia()
    {
        await WaitForEmptyQueueAsync();
        // Prints on the PR (6x4) entry so that the prefixed paper is the one tested.
        var entry = _printerService.GetPrintersForiOS().Single(p => p.Name == "DS620 PR (6x4)");
        var remaining = int.Parse(entry.RemainingMediaAmount);
        var jobsBefore = JobFiles();

        var upload = await _printerService.UploadJpgImageAsync(Jpeg());
        // Asks for two copies with an Overscan of 2 on the chosen entry.
        var printed = await _printerService.PrintAsync(new PrintFileRequest
            { PrinterId = entry.Id.ToString(), FileToken = upload.FileToken, NumberOfCopies = 2, Overscan = 2 });

        // If the print fails, the assertion message lists the messages of ErrorNotifyer's print
        // issues.
        Assert.True(printed, string.Join("; ", ErrorNotifyer.PrintIssues.Select(i => i.Message)));
        await WaitForEmptyQueueAsync();
        // Entry [0] is the plain (6x4) entry, yet its count must drop by exactly 2 from the PR
        // entry's count, so both entries share the queue's media and each copy uses one print.
        Assert.Equal(remaining - 2, int.Parse(_printerService.GetPrintersForiOS()[0].RemainingMediaAmount));
        // Exactly one new job file must appear, so both copies go out as a single CUPS job.
        var job = JobFiles().Except(jobsBefore).Single();
        // 288 by 432 points is 4 by 6 inches at 72 points per inch, which is the 6x4 paper laid
        // out in portrait.
        Assert.Contains("%%BoundingBox: 0 0 288 432", File.ReadAllText(job));
    }

    /// <summary>
    /// The program's database, with the first print's lookup held until the test lets it go: that print
    /// has written its temp image and waits while another print runs through. (Mono keeps one temp file
    /// for all its print jobs, so two printDoc.Print() calls at the same instant can't be tried here.)
    /// </summary>
    private sealed class FirstLookupHeldDbService(Task release) : IDbService
    {
        private readonly DbService _db = new();
        private int _lookups;

        public async Task<PrinterInfo?> GetByIdAsync(string generatedId)
        {
            // Only the first lookup waits for release, and the second print's lookup passes at
            // once. Interlocked keeps the count right when both prints look up at the same moment.
            if (Interlocked.Increment(ref _lookups) == 1) await release;
            return await _db.GetByIdAsync(generatedId);
        }

        public Task AddPageAsync(PrinterSettings settings) => _db.AddPageAsync(settings);
    }

    [Fact]
    public async Task PrintsAtOnceOrBehindQueuedJobsKeepTheirOwnImagesAndJobIds()
    {
        await WaitForEmptyQueueAsync();
        var secondPrintDone = new TaskCompletionSource<bool>();
        var printRawDataService = new PrintRawDataService(new FirstLookupHeldDbService(secondPrintDone.Task), new ConfigurationBuilder().Build());

        // Started without await, this print runs until its first lookup and then waits there.
        var firstPrint = printRawDataService.PrintAndMonitorAsync(Jpeg(600), _printerService.GetPrintersForiOS()[0], 0);
        // The second print runs to the end while the first is held, and its result is used as the
        // CUPS job id.
        var secondJobId = await printRawDataService.PrintAndMonitorAsync(Jpeg(300), _printerService.GetPrintersForiOS()[0], 0);
        // Lets the first print continue only after the second has finished.
        secondPrintDone.SetResult(true);
        var firstJobId = await firstPrint;
        // A third print after both checks that later prints still get their own image.
        var lastJobId = await printRawDataService.PrintAndMonitorAsync(Jpeg(150), _printerService.GetPrintersForiOS()[0], 0);

        await WaitForEmptyQueueAsync();
        // The widths 600, 300 and 150 mark each print's image. Each job file must contain its own
        // print's /Width, so a shared temp image or a mixed-up job id shows up as a wrong width.
        Assert.Equal(new[] { "/Width 600", "/Width 300", "/Width 150" }, new[] { firstJobId, secondJobId, lastJobId }
            .Select(jobId => Regex.Match(File.ReadAllText($"{StandInState}/jobs/job-{jobId}.ps"), @"/Width \d+").Value));
    }

    [Fact]
    public async Task WithThePreviewOnTheImageIsPrintedOnceThePreviewIsClosed()
    {
        if (Environment.GetEnvironmentVariable("DISPLAY") is null)
        {
            // An Xvfb for WinForms that ends 2 s after this process, its last client, has left it.
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -terminate 2") { UseShellExecute = false, RedirectStandardOutput = true })!;
            // With -displayfd 1, Xvfb writes the display number it picked to stdout. ReadLine
            // waits for that number, so DISPLAY is set before any form opens.
            Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
        }
        await WaitForEmptyQueueAsync();
        var entry = _printerService.GetPrintersForiOS()[0];
        var jobsBefore = JobFiles();
        var upload = await _printerService.UploadJpgImageAsync(Jpeg());
        // The preview is turned on only after the listing and the upload, and the constructor
        // turns it off again for the next test.
        StartAppSettings.IsPreviewEnabled = true;
        // Closes the preview from another task. It waits up to 100 × 200 ms = 20 s for a form to
        // open, then 1 s more, and closes the PrintPreviewDialog through Invoke on the dialog's
        // own UI thread.
        var closePreview = Task.Run(async () =>
        {
            for (var i = 0; i < 100 && Application.OpenForms.Count == 0; i++) await Task.Delay(200);
            await Task.Delay(1000);
            var preview = Application.OpenForms.OfType<PrintPreviewDialog>().Single();
            preview.Invoke(new Action(preview.Close));
        });

        // PrintAsync is expected to return true only once the preview has been closed and the job
        // has been sent.
        var printed = await _printerService.PrintAsync(new PrintFileRequest
            { PrinterId = entry.Id.ToString(), FileToken = upload.FileToken, NumberOfCopies = 2 });

        await closePreview;
        Assert.True(printed, string.Join("; ", ErrorNotifyer.PrintIssues.Select(i => i.Message)));
        await WaitForEmptyQueueAsync();
        var job = JobFiles().Except(jobsBefore).Single();
        // Two copies arrive as one job with two pages.
        Assert.Contains("%%Pages: 2", File.ReadAllText(job));
    }

    [Fact]
    public async Task PrintWithAWrongFileTokenReportsTheMissingImage()
    {
        var entry = _printerService.GetPrintersForiOS().First();

        // A random Guid as the file token names no uploaded image, so the print fails.
        Assert.False(await _printerService.PrintAsync(new PrintFileRequest { PrinterId = entry.Id.ToString(), FileToken = Guid.NewGuid().ToString() }));

        // The issue comes from ReadFileAsync and carries FillInPrintIssues' default status of 417.
        Assert.Contains(ErrorNotifyer.PrintIssues, issue => issue.StatusCode == 417 && issue.Source == "ReadFileAsync");
    }
}
