using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALVOLIX.Models;

namespace ZALVOLIX.ViewModels;

/// <summary>Row in the main test panel table (one per phase).</summary>
public sealed partial class PhaseRowViewModel : ObservableObject
{
    [ObservableProperty] private string _name     = string.Empty;
    [ObservableProperty] private bool   _isActive;
    [ObservableProperty] private bool   _isPassed;
    [ObservableProperty] private bool   _isFailed;
    /// <summary>
    /// Defaults to enabled so rows built without a definition take part in the run.
    /// </summary>
    [ObservableProperty] private bool   _isEnabled = true;
    [ObservableProperty] private string _resultText = string.Empty;
}

/// <summary>
/// The main test panel – shows all phases of an active test and their live results.
/// </summary>
public sealed partial class TestDisplayViewModel : ObservableObject
{
    [ObservableProperty] private string _testName     = string.Empty;
    [ObservableProperty] private string _statusText   = string.Empty;
    [ObservableProperty] private int    _remainingSeconds;
    [ObservableProperty] private bool   _isRunning;

    public ObservableCollection<PhaseRowViewModel> Phases { get; } = new();

    public void LoadTest(TestDefinition test)
    {
        TestName = test.Name;
        Phases.Clear();

        foreach (var phase in test.Phases)
        {
            Phases.Add(new PhaseRowViewModel
            {
                Name       = phase.Name,
                IsEnabled  = phase.Enabled,
                ResultText = phase.Enabled ? "–" : "disabled"
            });
        }
    }

    public void SetActivePhase(string phaseName)
    {
        StatusText = phaseName;

        // Only one row stays active; an unknown name leaves every row inactive.
        foreach (var row in Phases)
            row.IsActive = row.Name == phaseName;
    }

    public void SetPhaseResult(string phaseName, bool passed)
    {
        foreach (var row in Phases)
        {
            if (row.Name != phaseName)
                continue;

            row.IsActive   = false;
            row.IsPassed   = passed;
            row.IsFailed   = !passed;
            row.ResultText = passed ? "PASS" : "FAIL";
            // Phase names are treated as unique; only the first matching row gets the result.
            break;
        }
    }

    public void ResetResults()
    {
        foreach (var row in Phases)
        {
            row.IsActive   = false;
            row.IsPassed   = false;
            row.IsFailed   = false;
            // Disabled phases keep their marker, so a reset never makes them look pending.
            row.ResultText = row.IsEnabled ? "–" : "disabled";
        }
    }
}

/// <summary>
/// Root panel of the test view. Exposes tests, status and actions.
/// </summary>
public sealed partial class TestPanelViewModel : ObservableObject
{
    [ObservableProperty] private bool _showOperationValues;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private int  _remainingSeconds;

    private PhaseCardViewModel? _activePhaseCard;

    partial void OnShowOperationValuesChanged(bool value)
    {
        // Pushes the flag down to every phase card so cards added earlier follow the toggle too.
        foreach (var s in Tests)
            foreach (var p in s.Phases)
                p.ShowOperationValues = value;
    }

    public ObservableCollection<TestSectionViewModel> Tests { get; } = new();

    [RelayCommand]
    private void ToggleCheckAll()
    {
        // Wenn mindestens eine Phase unchecked ist → alles einschalten, sonst alles abschalten
        var anyUnchecked = Tests.Any(s => s.Phases.Any(p => !p.IsEnabled));

        // One unchecked phase anywhere switches all on; only when every phase is checked does it
        // switch all off.
        foreach (var s in Tests)
            s.AllPhasesChecked = anyUnchecked;
    }

    #region Methoden für Runtime-Update

    public void LoadAllTests(PumpDefinition pump)
    {
        Tests.Clear();
        // The card pointer must be dropped with the old sections, or live values would go to cards
        // no longer shown.
        _activePhaseCard = null;
        StatusText = string.Empty;
        RemainingSeconds = 0;

        foreach (var t in pump.Tests)
        {
            var section = TestSectionViewModel.FromDefinition(t, ShowOperationValues);
            Tests.Add(section);
        }

        // Gesamtzeit aller Tests berechnen
        RemainingSeconds = pump.Tests.Sum(t => t.EstimatedTotalSeconds());
    }

    public void SetActivePhase(string phaseName)
    {
        StatusText = phaseName;

        // Alle alten Aktivierungen löschen
        _activePhaseCard = null;
        // Completed and disabled phases are skipped, so a phase name repeated in later tests
        // activates the first instance still pending, the one the run has reached.
        foreach (var s in Tests)
        {
            bool isActiveTest = false;
            foreach (var p in s.Phases)
            {
                // Die erste nicht-abgeschlossene Phase mit passendem Namen aktivieren
                if (_activePhaseCard == null && p.Name == phaseName && p.IsEnabled && !p.IsPassed && !p.IsFailed)
                {
                    p.IsActive = true;
                    // Later pending matches stay inactive, so live updates and the result go to
                    // this card alone.
                    _activePhaseCard = p;
                    isActiveTest = true;
                }
                else
                {
                    // Alle anderen Phasen deaktivieren
                    p.IsActive = false;
                }
            }
            s.IsActiveTest = isActiveTest;
        }
    }

    public void SetPhaseResult(string phaseName, bool passed)
    {
        foreach (var s in Tests)
        {
            foreach (var p in s.Phases)
            {
                // The outer test lets pending cards through, but the inner check below then skips
                // every card that is not active.
                if (p.Name == phaseName && (p.IsActive || !p.IsPassed && !p.IsFailed))
                {
                    if (!p.IsActive) continue;
                    p.IsActive = false;   // Aktivierung entfernen
                    p.IsPassed = passed;
                    p.IsFailed = !passed;
                    p.ResultText = passed ? "PASS" : "FAIL";
                    // Stops after the first active match in this test, though other tests are
                    // still visited.
                    break;
                }
            }

            // Recomputed per test so the highlight moves off a test as soon as its active phase
            // ends.
            s.IsActiveTest = s.Phases.Any(p => p.IsActive);
        }

        // Wenn die aktuelle Phase fertig ist, Zeiger zurücksetzen
        if (_activePhaseCard?.Name == phaseName)
            _activePhaseCard = null;
    }

    /// <summary>Aktualisiert live den Ist-Wert eines Mess-Indikators in der aktiven Phase.</summary>
    public void UpdateLiveIndicator(string paramName, double value)
    {
        // Live values that arrive with no active phase are dropped.
        if (_activePhaseCard == null) return;
        foreach (var rp in _activePhaseCard.ResultIndicators)
        {
            if (rp.ParameterName == paramName)
            {
                rp.CurrentValue = value;
                return;
            }
        }
    }

    public void ResetResults()
    {
        _activePhaseCard = null;
        StatusText = string.Empty;
        foreach (var s in Tests)
        {
            s.IsActiveTest = false;
            foreach (var p in s.Phases) p.Reset();
        }
        // Restzeit auf volle Gesamtdauer zurücksetzen
        int total = 0;
        // Sections without a source add nothing, so the total can be less than the one set when
        // loading.
        foreach (var s in Tests)
            if (s.Source != null)
                total += s.Source.EstimatedTotalSeconds();
        RemainingSeconds = total;
    }

    #endregion
}
