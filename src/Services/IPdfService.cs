/*
 * Generates a pump report from operator and client names into an output folder and returns a
 * string.
 */
using ZALVOLIX.Models;

namespace ZALVOLIX.Services;

public interface IPdfService
{
    string GenerateReport(PumpDefinition pump, string operatorName, string clientName, string outputFolder);
}
