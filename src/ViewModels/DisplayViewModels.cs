/*
 * Turns test definitions and status words into observable rows and indicators for the result and
 * status screens to bind to. ResultDisplayViewModel makes one row per evaluated receive parameter
 * of each enabled phase, for one test or for a list of tests. It can also update or append rows
 * live, matched by phase and parameter name. StatusDisplayViewModel creates sixteen bit indicators
 * up front and recolours them from a status definition and the raw status word. It raises
 * ErrorBitDetected for set bits that the definition marks enabled, and Reset and Clear return
 * indicators and rows to their starting state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZALVOLIX.Models;

namespace ZALVOLIX.ViewModels;

/// <summary>Result screen – one row per evaluated parameter.</summary>
public sealed partial class ResultDisplayViewModel : ObservableObject
{
    [ObservableProperty] private string _testName = string.Empty;
    [ObservableProperty] private bool _overallPassed;

    public ObservableCollection<ResultRowViewModel> Results { get; } = new();

    public void LoadResults(TestDefinition test)
    {
        TestName = test.Name;
        Results.Clear();
        bool allPassed = true;

        foreach (var phase in test.Phases)
        {
            if (!phase.Enabled || phase.Receives is null)
                continue;

            foreach (var p in phase.Receives)
            {
                // Parameters with no Result are skipped, so they neither add a row nor affect the
                // overall verdict.
                if (p.Result is null)
                    continue;

                allPassed &= p.Result.Passed;
                Results.Add(new ResultRowViewModel
                {
                    PhaseName     = phase.Name,
                    ParameterName = p.Name,
                    Target        = p.Value,
                    Tolerance     = p.Tolerance,
                    Average       = p.Result.Average,
                    Passed        = p.Result.Passed
                });
            }
        }

        // An empty list counts as not passed: with no rows allPassed stays true, but OverallPassed
        // still ends up false.
        OverallPassed = allPassed && Results.Count > 0;
    }

    /// <summary>Updates a row's average value in real time while the phase is running.</summary>
    public void UpdateLiveValue(string phaseName, string paramName, double currentValue, double target, double tolerance)
    {
        foreach (var row in Results)
        {
            // Only the first row matching both names is changed, and only its Average, so the
            // target and tolerance arguments matter only when a new row is appended below.
            if (row.PhaseName == phaseName && row.ParameterName == paramName)
            {
                row.Average = currentValue;
                return;
            }
        }

        // Row not yet present – add a live row
        Results.Add(new ResultRowViewModel
        {
            PhaseName     = phaseName,
            ParameterName = paramName,
            Target        = target,
            Tolerance     = tolerance,
            Average       = currentValue
        });
    }

    public void LoadAllResults(IReadOnlyList<TestDefinition> tests)
    {
        Results.Clear();
        bool allPassed = true;

        foreach (var test in tests)
        {
            foreach (var phase in test.Phases)
            {
                if (!phase.Enabled || phase.Receives is null)
                    continue;

                foreach (var p in phase.Receives)
                {
                    if (p.Result is null)
                        continue;

                    // Rows from all tests go into one list without a test column, so phase names
                    // repeated across tests give rows that differ only in their values.
                    allPassed &= p.Result.Passed;
                    Results.Add(new ResultRowViewModel
                    {
                        PhaseName     = phase.Name,
                        ParameterName = p.Name,
                        Target        = p.Value,
                        Tolerance     = p.Tolerance,
                        Average       = p.Result.Average,
                        Passed        = p.Result.Passed
                    });
                }
            }
        }

        // The label is "All Tests" for any non-empty list, even one holding a single test.
        TestName      = tests.Count > 0 ? "All Tests" : string.Empty;
        OverallPassed = allPassed && Results.Count > 0;
    }

    public void Clear()
    {
        Results.Clear();
        // TestName keeps its last value; only the rows and the verdict are reset.
        OverallPassed = false;
    }
}

/// <summary>Single colored status indicator bit.</summary>
public sealed class BitIndicatorViewModel : ObservableObject
{
    private string _color       = "#26C200"; // grün bedeutet gesund
    private string _description = string.Empty;
    private bool   _isActive;

    public string Color
    {
        get => _color;
        set => SetProperty(ref _color, value);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }
}

/// <summary>Panel showing the 16 status bits of the pump during test execution.</summary>
public sealed partial class StatusDisplayViewModel : ObservableObject
{
    public event Action<int>? ErrorBitDetected;

    [ObservableProperty] private string _title = "STATUS";

    public ObservableCollection<BitIndicatorViewModel> Bits { get; } = new();

    public StatusDisplayViewModel()
    {
        // Exactly sixteen indicators exist, indexed by bit number, which UpdateStatusWord relies
        // on when it reads Bits[i] for bits 0 to 15.
        for (int i = 0; i < 16; i++)
            Bits.Add(new BitIndicatorViewModel { Color = "#26C200", Description = $"Bit {i}" });
    }

    /// <summary>
    /// Lädt die Bitbedeutungen aus der Status-Tabelle
    /// und aktualisiert die Farben anhand des aktuell empfangenen Statuswortes.
    /// </summary>
    public void UpdateStatusWord(PumpStatusDefinition? statusDefinition, int rawValue)
    {
        if (statusDefinition == null) return;

        Title = $"Table {statusDefinition.Id} – {statusDefinition.Name}";

        // A BitArray over one int holds 32 bits with bit 0 as the least significant bit. For
        // example, rawValue 5 sets bits 0 and 2.
        var bits = new System.Collections.BitArray(new[] { rawValue });

        foreach (var dbBit in statusDefinition.Bits)
        {
            int i = dbBit.Bit;
            // Bit numbers outside 0 to 15 are ignored, and indicators for bits the definition does
            // not list keep their previous state.
            if (i < 0 || i >= 16) continue;

            // Bitzustand extrahieren
            bool hwValue = i < bits.Length && bits[i];
            var vm = Bits[i];
            vm.IsActive = hwValue;

            // Finde den passenden Value in der DB
            foreach (var v in dbBit.Values)
            {
                int check = hwValue ? 1 : 0;
                // The first entry whose State equals the bit's 0 or 1 wins. If none matches,
                // colour and description stay as they were.
                if (v.State == check)
                {
                    // The definition's colour is stored without a leading hash, which is added
                    // here.
                    vm.Color = "#" + v.Color;
                    vm.Description = v.Description;
                    break;
                }
            }

            // Fehlerbit bei 1 melden
            if (hwValue && dbBit.Enabled)
            {
                // Raised on every call while the bit stays set, not only when it changes from 0 to
                // 1.
                ErrorBitDetected?.Invoke(i);
            }
        }
    }

    public void Reset()
    {
        // Title is left unchanged; only colour, description and active flag return to their
        // defaults.
        for (int i = 0; i < Bits.Count; i++)
        {
            Bits[i].IsActive = false;
            Bits[i].Color = "#26C200";
            Bits[i].Description = $"Bit {i}";
        }
    }
}
