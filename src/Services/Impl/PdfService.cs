using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using ZALVOLIX.Models;

namespace ZALVOLIX.Services.Impl;

/// <summary>
/// Writes the report of a tested pump as a PDF: company header, date, operator and client, the
/// pump and what K-Line read from it, then every measured parameter with its verdict.
/// </summary>
public sealed class PdfService : IPdfService
{
    private const double Margin = 50;
    private const double LogoWidth = 120;

    private readonly IConfigurationService _config;
    private readonly IAppLogger _log;
    private const string LogId = "PdfService";

    public PdfService(IConfigurationService configService, IAppLogger logger)
    {
        _config = configService;
        _log = logger;
    }

    public string GenerateReport(PumpDefinition pump, string operatorName, string clientName, string outputFolder)
    {
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(outputFolder);
        // The name is the pump id, then the local time to the second, in the form yyyyMMdd_HHmmss.
        string path = Path.Combine(outputFolder, $"{pump.Id}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

        using var document = new PdfDocument();
        document.Info.Title = $"Pump test report {pump.Id}";
        var writer = new PageWriter(document);
        var settings = _config.Settings;

        // A missing file, or an empty path, skips the logo.
        if (File.Exists(settings.ReportLogoPath))
        {
            using var logo = XImage.FromFile(settings.ReportLogoPath);
            // Drawn top right at 120 points wide, keeping the image's aspect: a 400×200 pixel
            // image is drawn 120×60.
            writer.Graphics.DrawImage(logo, writer.PageWidth - Margin - LogoWidth, Margin,
                LogoWidth, LogoWidth * logo.PixelHeight / logo.PixelWidth);
        }
        writer.Line(settings.CompanyName, PageWriter.Title);
        // Splits on '\n' and trims '\r', so both line-ending styles give one row per line.
        foreach (var line in settings.CompanyInfo.Split('\n'))
            writer.Line(line.TrimEnd('\r'));
        writer.Gap();

        writer.Line($"Date: {DateTime.Now:dd/MM/yyyy HH:mm}");
        writer.Line($"Operator: {operatorName}");
        // The contact is shown in brackets only for a known client with a non-empty contact, e.g.
        // "Acme (555 123)". Otherwise only the name is shown, which may be empty.
        string client = _config.Clients.TryGetValue(clientName, out var contact) && contact.Length > 0
            ? $"{clientName} ({contact})" : clientName;
        writer.Line($"Client: {client}");
        writer.Gap();

        // Fills Injector, Tube, Valve and Tension, which the next lines print.
        pump.ParseEcuText();
        writer.Line($"Pump {pump.Id}   Model {pump.Model}", PageWriter.Heading);
        writer.Line($"Injector: {pump.Injector}   Tube: {pump.Tube}   Valve: {pump.Valve}   Tension: {pump.Tension}");
        if (pump.KlineInfo.Count > 0)
        {
            // Keys that K-Line did not read print as "-".
            string Kline(string key) => pump.KlineInfo.TryGetValue(key, out var value) ? value : "-";
            writer.Line($"K-Line: pump ID {Kline(KlineKeys.PumpId)}   serial {Kline(KlineKeys.SerialNumber)}   DFI {Kline(KlineKeys.Dfi)}");
            writer.Line($"Software: {Kline(KlineKeys.SwVersion1)} {Kline(KlineKeys.SwVersion2)}");
        }
        writer.Gap();

        // The overall verdict is PASS only with at least one result and every result passed. A
        // single FAIL makes it FAIL.
        bool anyResult = false, allPassed = true;
        foreach (var test in pump.Tests)
        {
            // Only phases with a result are printed, and a test with none is skipped, so an
            // unmeasured pump gets only "No test results."
            var phases = test.Phases.Where(p => p.Receives.Any(r => r.Result != null)).ToList();
            if (phases.Count == 0) continue;
            writer.Line($"Test {test.Name}", PageWriter.Heading);
            foreach (var phase in phases)
            {
                writer.Line(phase.Name, PageWriter.Bold);
                foreach (var receive in phase.Receives.Where(r => r.Result != null))
                {
                    anyResult = true;
                    allPassed &= receive.Result!.Passed;
                    writer.Line($"    {receive.Name}: {receive.Value} ± {receive.Tolerance}   average {receive.Result.Average:F2}   "
                                + (receive.Result.Passed ? "PASS" : "FAIL"));
                }
            }
        }
        writer.Gap();
        writer.Line(anyResult ? $"Overall result: {(allPassed ? "PASS" : "FAIL")}" : "No test results.", PageWriter.Heading);

        document.Save(path);
        _log.Info(LogId, $"Report written: {path}");
        return path;
    }

    /// <summary>Writes lines down the page and starts a new page when one is full.</summary>
    private sealed class PageWriter
    {
        /// <summary>A family that each system has installed.</summary>
        private static readonly string Family = OperatingSystem.IsWindows() ? "Arial" : "DejaVu Sans";
        public static readonly XFont Title = new(Family, 16, XFontStyle.Bold);
        public static readonly XFont Heading = new(Family, 12, XFontStyle.Bold);
        public static readonly XFont Bold = new(Family, 10, XFontStyle.Bold);
        private static readonly XFont Text = new(Family, 10, XFontStyle.Regular);

        private readonly PdfDocument _document;
        private PdfPage _page = null!;
        private double _y;

        public PageWriter(PdfDocument document)
        {
            _document = document;
            NewPage();
        }

        public XGraphics Graphics { get; private set; } = null!;

        public double PageWidth => _page.Width.Point;

        public void Line(string text, XFont? font = null)
        {
            font ??= Text;
            // Lines are spaced at 1.3 times the font height. A line that would cross the bottom
            // margin goes on a new page.
            double height = font.GetHeight() * 1.3;
            if (_y + height > _page.Height.Point - Margin) NewPage();
            // _y is the top of the line. DrawString places the baseline, hence the added font
            // height.
            Graphics.DrawString(text, font, XBrushes.Black, new XPoint(Margin, _y + font.GetHeight()));
            _y += height;
        }

        /// <summary>
        /// A gap never starts a page itself. The next Line does if needed.
        /// </summary>
        public void Gap() => _y += 10;

        private void NewPage()
        {
            // Disposes the previous page's graphics. On the first call there are none.
            Graphics?.Dispose();
            _page = _document.AddPage();
            Graphics = XGraphics.FromPdfPage(_page);
            _y = Margin;
        }
    }
}
