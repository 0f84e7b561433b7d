/*
 * Checks the rules behind printer listing and printing without sending jobs to a queue. It covers
 * parsing paper names to inches, the 2-inch cut whitelist, resolving DNP models, what DeepClone
 * carries over, how the PrinterSettings Id and JSON follow the paper, counting pages per printer
 * row, and clearing print issues. Only the last two touch shared state. The database test keeps
 * its rows apart from other runs with a fresh Guid in the printer name, and the last test uses
 * ErrorNotifyer's static issue list.
 */
using System.Drawing.Printing;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Print.Events.DB.Services;
using Print.Events.Helper;
using Print.Events.Helper.Extensions;
using Print.Events.Printer.Models;
using Print.Events.Printer.Models.Enums;
using Print.Events.Printer.Services;
using Print.Events.UI.ErrorNotifyer;
using Xunit;
using PrinterSettings = Print.Events.Printer.Models.PrinterSettings;

namespace Print.Events.Tests;

public class PrinterRulesTests
{
    [Fact]
    public void PaperNamesParseToInchesAndRearrangeLongSideFirst()
    {
        // ParseDimensions keeps the order written in the name: "(6x4)" gives (6, 4) and "PR (4x6)"
        // gives (4, 6), with the prefix ignored. Decimals such as 3.5 parse. A name without an
        // inch "WxH" in parentheses gives null, and so does a millimetre size like "89x127mm".
        Assert.Equal((6d, 4d), PrinterHelper.ParseDimensions("(6x4)", false, "DS620"));
        Assert.Equal((4d, 6d), PrinterHelper.ParseDimensions("PR (4x6)", false, "DS620"));
        Assert.Equal((5d, 3.5d), PrinterHelper.ParseDimensions("(5x3.5)", false, "DS620"));
        Assert.Null(PrinterHelper.ParseDimensions("A4", false, "Office"));
        Assert.Null(PrinterHelper.ParseDimensions("L (89x127mm)", false, "DS620"));

        // RearrangeDimensions puts the long side first inside the text and keeps any prefix.
        // "(6x4)" is already in that order and "Letter" has nothing to swap, so both come back
        // unchanged.
        Assert.Equal("PR (6x4)", PrinterHelper.RearrangeDimensions("PR (4x6)"));
        Assert.Equal("(8x6)", PrinterHelper.RearrangeDimensions("(6x8)"));
        Assert.Equal("(6x4)", PrinterHelper.RearrangeDimensions("(6x4)"));
        Assert.Equal("Letter", PrinterHelper.RearrangeDimensions("Letter"));

        // A single inch-sized paper among the names, here (6x4), is enough to count as a photo
        // printer.
        Assert.True(PrinterHelper.IsPhotoPrinter(new[] { "Letter", "(6x4)" }, "DS620"));
        Assert.False(PrinterHelper.IsPhotoPrinter(new[] { "A4", "Letter" }, "Office"));
    }

    [Fact]
    public void TwoInchCutIsWhitelistedByDriverAndExactSize()
    {
        // Uses PrinterService's own whitelist, so these cases follow whatever that list holds.
        var whiteList = PrinterService.s_2InchWhiteList;
        // The lower-case "dp-qw410" still passes. The paper text must match exactly: "(6x4) x 2"
        // fails although it parses to (6, 4). (6x8) fails for DS620, a DS820 with (6x4) fails, and
        // null dimensions fail.
        Assert.True(PrinterHelper.IsWhitelistedFor2inchCut("DP-DS620", "(6x4)", (6, 4), whiteList));
        Assert.True(PrinterHelper.IsWhitelistedFor2inchCut("dp-qw410", "(4x4)", (4, 4), whiteList));
        Assert.False(PrinterHelper.IsWhitelistedFor2inchCut("DP-DS620", "(6x8)", (6, 8), whiteList));
        Assert.False(PrinterHelper.IsWhitelistedFor2inchCut("DP-DS620", "(6x4) x 2", (6, 4), whiteList));
        Assert.False(PrinterHelper.IsWhitelistedFor2inchCut("DP-DS820", "(6x4)", (6, 4), whiteList));
        Assert.False(PrinterHelper.IsWhitelistedFor2inchCut("DP-DS620", "Letter", null, whiteList));

        // PaperSize sides are in hundredths of an inch, so 600 by 400 gives (6, 4), and a zero
        // side gives null.
        Assert.Equal((6d, 4d), PrinterHelper.ParseTargetPaperSize(new PaperSize { Width = 600, Height = 400 }));
        Assert.Null(PrinterHelper.ParseTargetPaperSize(new PaperSize { Width = 0, Height = 400 }));
        // AmountOfParts gives the number of 2-inch strips for a side length in inches: 4 gives 2
        // and 6 gives 3.
        Assert.Equal(2, PrinterHelper.AmountOfParts(4));
        Assert.Equal(3, PrinterHelper.AmountOfParts(6));
    }

    [Fact]
    public void DnpModelsAreResolvedFromDriverNames()
    {
        // The model is read from the driver name, and a driver that is not DNP gives Unknown. A
        // printer with a non-DNP driver gets null media info.
        Assert.Equal(Printer.PrinterInfo.DnpPrinterModelType.DS620, PrinterHelper.ResolveDnpPrinterModel("DP-DS620"));
        Assert.Equal(Printer.PrinterInfo.DnpPrinterModelType.DS820, PrinterHelper.ResolveDnpPrinterModel("DP-DS820"));
        Assert.Equal(Printer.PrinterInfo.DnpPrinterModelType.Unknown, PrinterHelper.ResolveDnpPrinterModel("Generic PDF"));
        Assert.Null(PrinterHelper.GetDnpPrinterMediaInfo(new PrinterSettings { Name = "Office", DriverName = "Generic PCL" }));
    }

    [Fact]
    public void DeepCloneKeepsWhatPrinterSettingsSerialises()
    {
        var source = new PrinterSettings
        {
            Name = "DS620", OriginalName = "DS620", DriverName = "DP-DS620", PortName = "dnpusb:/1", CuttingOptions = new[] { "(6x4)" },
            CurrentPaperName = "(6x4)", OriginalCurrentPaperName = "(6x4)", Status = StatusType.Ready,
            StatusUI = PrinterService.Ready, NumberOfCopies = 3, ParsedPaperWidth = 6
        };

        var clone = source.DeepClone()!;

        Assert.NotSame(source, clone);
        Assert.Equal(("DS620", "DS620", "DP-DS620", "dnpusb:/1", "(6x4)"),
            (clone.Name, clone.OriginalName, clone.DriverName, clone.PortName, clone.CurrentPaperName));
        // Cutting options are compared by content, and NotSame above shows that the clone is a new
        // object.
        Assert.Equal(source.CuttingOptions, clone.CuttingOptions);
        // Status, StatusUI, NumberOfCopies, ParsedPaperWidth and OriginalCurrentPaperName are not
        // carried over and come back as defaults, while the names, port, driver, paper and cutting
        // options are kept.
        Assert.Equal((StatusType.Unknown, "", 0, 0d, ""),
            (clone.Status, clone.StatusUI, clone.NumberOfCopies, clone.ParsedPaperWidth, clone.OriginalCurrentPaperName));
    }

    [Fact]
    public void PrinterSettingsIdFollowsPaperAndJsonSwapsRearrangedInches()
    {
        var settings = new PrinterSettings { Name = "DS620", PortName = "dnpusb:/1" };
        var firstId = settings.Id;
        settings.Name = "DS620 renamed";
        // Renaming the printer leaves the Id unchanged.
        Assert.Equal(firstId, settings.Id);
        settings.OriginalCurrentPaperName = "PR (4x6)";
        settings.CurrentPaperName = "PR (6x4)";
        // Changing CurrentPaperName gives a new Id.
        Assert.NotEqual(firstId, settings.Id);
        // A new object with the same name, port and CurrentPaperName but no
        // OriginalCurrentPaperName gets the same Id, so the original paper text plays no part in
        // the Id.
        Assert.Equal(settings.Id, new PrinterSettings { Name = "DS620 renamed", PortName = "dnpusb:/1", CurrentPaperName = "PR (6x4)" }.Id);

        settings.ParsedPaperWidth = 4;
        settings.ParsedPaperHeight = 6;
        settings.Status = StatusType.PaperOut;
        // The original name "PR (4x6)" is short side first, and the parsed sizes are 4 × 6. The
        // JSON therefore gives paperWidthInches 6 and paperHeightInches 4, swapped to match the
        // rearranged name "PR (6x4)".
        var json = JsonDocument.Parse(JsonSerializer.Serialize(settings)).RootElement;
        Assert.Equal(6, json.GetProperty("paperWidthInches").GetDouble());
        Assert.Equal(4, json.GetProperty("paperHeightInches").GetDouble());
        // Status is written in camelCase as "paperOut", and NumberOfCopies is left out of the
        // JSON.
        Assert.Equal("paperOut", json.GetProperty("status").GetString());
        Assert.False(json.TryGetProperty("NumberOfCopies", out _));

        // Once the original name is already long side first, nothing is swapped and the width
        // stays 4.
        settings.OriginalCurrentPaperName = "PR (6x4)";
        json = JsonDocument.Parse(JsonSerializer.Serialize(settings)).RootElement;
        Assert.Equal(4, json.GetProperty("paperWidthInches").GetDouble());
    }

    [Fact]
    public async Task PagesAddUpPerPrinterRow()
    {
        var db = new DbService();
        // The Guid in the name gives an Id that no earlier run stored, so the first lookup must
        // return null.
        var settings = new PrinterSettings { Name = "DS620 " + Guid.NewGuid(), NumberOfCopies = 2 };
        var id = settings.Id.ToString();

        Assert.Null(await db.GetByIdAsync(id));
        await db.AddPageAsync(settings);
        settings.NumberOfCopies = 3;
        // Each call adds the settings' NumberOfCopies to the one row for that Id, so 2 and then 3
        // give a PagesCount of 5.
        await db.AddPageAsync(settings);

        var row = await db.GetByIdAsync(id);
        Assert.Equal((id, settings.Name, 5), (row!.GeneratedId, row.Name, row.PagesCount));
    }

    [Fact]
    public async Task PrintIssuesAreKeptForTheCurrentRequestOnly()
    {
        var db = new DbService();
        var printerService = new PrinterService(new PrintRawDataService(db, new ConfigurationBuilder().Build()), db);
        // Puts in an issue as if it were left from an earlier request.
        ErrorNotifyer.FillInPrintIssues("left from an earlier request");

        // A random printer id matches no printer, so the print fails.
        Assert.False(await printerService.PrintAsync(new PrintFileRequest { PrinterId = Guid.NewGuid().ToString(), FileToken = "x" }));

        // Only one issue remains, so PrintAsync cleared the earlier one before adding its own:
        // status 400 from the source PrintAsync, with the default reason phrase.
        var issue = Assert.Single(ErrorNotifyer.PrintIssues);
        Assert.Equal((400, "Print Failed", "PrintAsync"), (issue.StatusCode, issue.ReasonPhrase, issue.Source));
        // Resetting leaves the static list empty for the tests that follow.
        ErrorNotifyer.ResetPrintIssues();
        Assert.Empty(ErrorNotifyer.PrintIssues);
    }
}
