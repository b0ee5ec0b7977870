using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ZALVOLIX.Models;

namespace ZALVOLIX.ViewModels;

public sealed partial class TestSectionViewModel : ObservableObject
{
    // ------------------------------------------------------------------
    // Identity / metadata (populated once, from the loaded config)
    // ------------------------------------------------------------------
    [ObservableProperty] private string _testName = string.Empty;        // "WL", "DFI", ...
    [ObservableProperty] private string _description = string.Empty;    // human-readable name
    [ObservableProperty] private int _conditioningTimeSec;
    [ObservableProperty] private int _measurementTimeSec;
    [ObservableProperty] private double _measurementsPerSecond;
    [ObservableProperty] private bool _isExpanded = true;                // UI control
    [ObservableProperty] private bool _isActiveTest;
    [ObservableProperty] private bool _allPhasesChecked = true;          // header select-all checkbox

    // When toggled by the header checkbox, all child phases inherit.
    // Suppressed while adjusting children to prevent recursion.
    private bool _suppressCascade;

    // Source model back-reference.
    internal TestDefinition? Source { get; set; }

    // Called by PhaseCardViewModel.EnabledChanged to keep the header in sync.
    internal void OnChildEnabledChanged(PhaseCardViewModel _)
    {
        // A child change made by the header cascade below must not recompute the header mid-loop,
        // or AllPhasesChecked would flip back after the first disabled phase.
        if (_suppressCascade) return;
        _suppressCascade = true;
        try { AllPhasesChecked = Phases.All(p => p.IsEnabled); }
        finally { _suppressCascade = false; }
    }

    /// <summary>
    /// Fires only when the value actually changes, so setting the header to its current value does
    /// not touch the children.
    /// </summary>
    partial void OnAllPhasesCheckedChanged(bool value)
    {
        // Set when the header is recomputed from the children; without this check a single
        // unchecked phase would make the header uncheck every other phase.
        if (_suppressCascade) return;
        _suppressCascade = true;
        try { foreach (var phase in Phases) phase.IsEnabled = value; }
        finally { _suppressCascade = false; }
    }

    // ------------------------------------------------------------------
    // Phase cards for this test
    // ------------------------------------------------------------------
    public ObservableCollection<PhaseCardViewModel> Phases { get; } = new();

    // ------------------------------------------------------------------
    // Factory — builds the whole section from the loaded TestDefinition.
    // showValues controls whether the phase cards display their operation values.
    // ------------------------------------------------------------------
    // Maps header codes to human-readable descriptions.
    private static string MapDescription(string testName) => testName switch
    {
        TestType.Wl   => "Warm-up",
        TestType.Dfi  => "Adjustment",
        TestType.F    => "Flow",
        TestType.Svme => "Servo valve",
        TestType.Up   => "Upstroke",
        TestType.Pfp  => "Pre-injection",
        _      => testName,
    };

    /// <summary>
    /// Each phase is built as a card with its send, ready and receive values. Cards are wired to
    /// the section through EnabledChanged before they are added, and the header is synced once at
    /// the end.
    /// </summary>
    public static TestSectionViewModel FromDefinition(TestDefinition test, bool showValues)
    {
        var section = new TestSectionViewModel
        {
            TestName             = test.Name,
            Description          = MapDescription(test.Name),
            ConditioningTimeSec  = test.ConditioningTimeSec,
            MeasurementTimeSec   = test.MeasurementTimeSec,
            MeasurementsPerSecond = test.MeasurementsPerSecond,
            Source               = test,
        };

        foreach (var phase in test.Phases)
        {
            // IsEnabled is set in the initializer while EnabledChanged is still unassigned, so
            // building the card does not call back into the section.
            var card = new PhaseCardViewModel
            {
                Name               = phase.Name,
                IsCritical         = phase.IsCritical,
                IsEnabled          = phase.Enabled,
                ResultText         = phase.Enabled ? "–" : "disabled",
                ShowOperationValues = showValues,
                Source             = phase,
                EnabledChanged     = section.OnChildEnabledChanged,
            };

            // Sends → row 1, Value taken from the model.
            foreach (var sp in phase.Sends)
                card.OperationValues.Add(new OperationValueViewModel
                {
                    Name  = sp.Name,
                    Value = sp.Value,
                });

            // Ready values shown in the Ready cell, not the Send cell
            foreach (var rp in phase.Readies)
                card.ReadyValues.Add(new OperationValueViewModel
                {
                    Name  = rp.Name,
                    Value = rp.Value,
                });

            // Receives → row 2 indicators with expected value + tolerance from model
            foreach (var rp in phase.Receives)
            {
                // Each receive becomes one indicator, so a phase with no receives shows no
                // indicators.
                card.ResultIndicators.Add(new GraphicIndicatorViewModel
                {
                    ParameterName = rp.Name,
                    ExpectedValue = rp.Value,
                    Tolerance     = rp.Tolerance,
                });
            }

            // Adding cards does not update the header, so AllPhasesChecked is recomputed after the
            // loop. With zero phases, All() is true and the header stays checked.
            section.Phases.Add(card);
        }

        // Header checkbox reflects whether every phase is enabled. It is set with the cascade
        // suppressed, as a child change sets it, so the phases keep their own IsEnabled values.
        section._suppressCascade = true;
        section.AllPhasesChecked = section.Phases.All(p => p.IsEnabled);
        section._suppressCascade = false;
        return section;
    }
}
