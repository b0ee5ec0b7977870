/*
 * Checks the report path: the header dialog saving company and client data through
 * ConfigurationService, and PdfService writing one PDF per pump, with measured results or without
 * any.
 */
using PdfSharpCore.Pdf.IO;
using ZALVOLIX.Infrastructure.Logging;
using ZALVOLIX.Models;
using ZALVOLIX.Services.Impl;
using ZALVOLIX.ViewModels.Dialogs;

namespace ZALVOLIX.Tests;

/// <summary>
/// Jobs 11 and 12: the report header dialog and the PDF report.
/// </summary>
public class ReportTests
{
    private readonly AppLogger _log = new();
    private readonly ConfigurationService _config;

    public ReportTests()
    {
        // Resetting the configuration first keeps clients and company data saved by an earlier
        // test out of this one.
        TestEnvironment.ResetConfig();
        _config = new ConfigurationService(_log);
    }

    [Fact]
    public void ReportHeader_SavesCompanyAndClients_ForTheNextStart()
    {
        var report = new ReportViewModel(_config) { CompanyName = "Bombas Sur", CompanyInfo = "Calle 1" };
        // The name is saved trimmed, since SelectClient("Acme") finds it, and "Gone" is saved then
        // deleted, leaving one client.
        report.SelectedClientName = " Acme ";
        report.ClientInfo = "555 123";
        report.SaveClientCommand.Execute(null);
        report.SelectedClientName = "Gone";
        report.SaveClientCommand.Execute(null);
        report.DeleteClientCommand.Execute(null);
        report.SelectClient("Acme");
        report.OperatorName = "Ana";

        report.AcceptCommand.Execute(null);

        Assert.True(report.Accepted);
        Assert.Equal(("Acme", "555 123"), (report.SelectedClientName, report.ClientInfo));
        // A fresh ConfigurationService sees only what AcceptCommand and the client commands
        // persisted.
        var next = new ReportViewModel(new ConfigurationService(_log));
        Assert.Equal(["Acme"], next.ClientNames);
        Assert.Equal(("Bombas Sur", "Calle 1"), (next.CompanyName, next.CompanyInfo));
    }

    [Fact]
    public void GenerateReport_WritesAPdfNamedAfterThePump_WithOrWithoutResults()
    {
        var pump = _config.LoadPump("0470504026")!;
        var phase = pump.Tests[0].Phases[0];
        // Each receive gets one sample equal to its nominal value, so every result has an average
        // to evaluate and print.
        foreach (var receive in phase.Receives)
        {
            receive.Result = new TestResult { TestType = "WL" };
            receive.Result.AddSample(new MeasurementSample { Value = receive.Value });
            receive.Result.Evaluate(receive.Value, receive.Tolerance);
        }
        pump.KlineInfo = new() { [KlineKeys.PumpId] = "0470504026", [KlineKeys.Dfi] = "0.75" };
        _config.Clients["Acme"] = "555 123";
        _config.Settings.CompanyInfo = "Calle 1\nSevilla";
        string folder = Path.Combine(TestEnvironment.Home, "reports", Guid.NewGuid().ToString());
        var pdf = new PdfService(_config, _log);

        string withResults = pdf.GenerateReport(pump, "Ana", "Acme", folder);
        // The second pump has no results and an empty client name, the report's other path.
        string withoutResults = pdf.GenerateReport(_config.LoadPump("0470506041")!, "Ana", "", folder);

        foreach (var (path, id) in new[] { (withResults, "0470504026"), (withoutResults, "0470506041") })
        {
            Assert.Equal(folder, Path.GetDirectoryName(path));
            Assert.StartsWith(id, Path.GetFileName(path));
            // A PDF file starts with the ASCII bytes "%PDF".
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
            Assert.True(PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly).PageCount >= 1);
        }
        Assert.Equal("INJ (0432193)", pump.Injector);
    }
}
