/*
 * Unit checks of model rules: TestResult evaluation, CanBusParameter calibration and its inverse,
 * RpmVoltageRelation parsing and lookup, ECU text splitting, and XML round trips; none needs the
 * bus or a cable.
 */
using ZALVOLIX.Models;

namespace ZALVOLIX.Tests;

/// <summary>
/// The rules the jobs rest on: result evaluation, calibration transforms, the RPM–voltage lookup,
/// the ECU text split and the XML round trip of test definitions and CAN parameters.
/// </summary>
public class RuleTests
{
    private static TestResult Measured(string type, params double[] values)
    {
        var result = new TestResult { TestType = type };
        foreach (var value in values) result.AddSample(new MeasurementSample { Value = value });
        return result;
    }

    [Fact]
    public void Evaluate_WidensTheBandForUpAndPfp_Only()
    {
        var plain = Measured("F", 8.2, 8.4);
        var up = Measured(TestType.Up, 8.2, 8.4);
        var upLow = Measured(TestType.Up, 8.2, 8.3);
        var pfp = Measured(TestType.Pfp, 11.9, 11.9);
        var empty = Measured("F");

        // Against 10 ± 1 with the extra bands 0.08 and 0.1, average 8.3 fails for F but passes for
        // Up, while 8.25 fails for Up too, so the widened lower edge lies between them.
        plain.Evaluate(10, 1, 0.08, 0.1);
        up.Evaluate(10, 1, 0.08, 0.1);
        upLow.Evaluate(10, 1, 0.08, 0.1);
        pfp.Evaluate(10, 1, 0.08, 0.1);
        // With no samples there is no average, and the result must fail.
        empty.Evaluate(10, 1);

        Assert.Equal((8.3, false), (plain.Average, plain.Passed));
        Assert.True(up.Passed);
        Assert.Equal((8.25, false), (upLow.Average, upLow.Passed));
        Assert.True(pfp.Passed);
        Assert.False(empty.Passed);
    }

    [Fact]
    public void Transform_InvertsTheCalibrationForReceivedValues()
    {
        var sent = new CanBusParameter { P1 = 2, P2 = 1, P3 = 0, P4 = 1, Value = 3 };
        var received = new CanBusParameter { P1 = 0, P2 = 2.03, P3 = 1E-06, P4 = 0, IsReceive = true, Value = 169167 };
        var identity = new CanBusParameter { IsReceive = true, Value = 42, P1 = 5 };
        // SetIdentityCalibration overrides the P1 = 5 set above, so 42 comes back unchanged.
        identity.SetIdentityCalibration();
        var offset = new CanBusParameter { P1 = 2, P2 = 1, P3 = 0.5, P4 = 1, P5 = 3, P6 = 0.25, Value = 4 };
        // Reading with the same calibration as the sent value must give back 4, the inverse of
        // GetTransmitValue.
        var offsetRead = new CanBusParameter { P1 = 2, P2 = 1, P3 = 0.5, P4 = 1, P5 = 3, P6 = 0.25, IsReceive = true, Value = offset.GetTransmitValue() };

        Assert.Equal(7, sent.GetTransmitValue());
        Assert.Equal(12, received.GetTransformResult(), 3);
        Assert.Equal(42, identity.GetTransformResult());
        Assert.Equal(4, offsetRead.GetTransformResult(), 10);
    }

    [Fact]
    public void VoltageForRpm_StepsFromTheAnchorBelow()
    {
        // "bad" and "900|x" are dropped, as the serialised form shows.
        var table = RpmVoltageRelation.Deserialise("300|0.18;600|0.05;bad;900|x");

        Assert.Equal("300|0.18;600|0.05", RpmVoltageRelation.Serialise(table));
        Assert.Equal(0.18, RpmVoltageRelation.VoltageForRpm(300, table));
        Assert.Equal(0.18, RpmVoltageRelation.VoltageForRpm(450, table));
        // Below the first anchor and above the last the voltage is 0, so 700 does not take 0.05.
        Assert.Equal(0, RpmVoltageRelation.VoltageForRpm(100, table));
        Assert.Equal(0, RpmVoltageRelation.VoltageForRpm(700, table));
    }

    [Fact]
    public void ParseEcuText_SplitsAtTheInjectorAndDoubleSpaces()
    {
        // Parts split at double spaces, keeping "INJ (X 1)" whole; without an injector it is empty
        // and Tension stays "old" when no fourth part exists.
        var pump = new PumpDefinition { EcuText = "INJ (X 1)  T 6x2  V2  12V", Tension = "old" };
        var noInjector = new PumpDefinition { EcuText = "T1  V2", Tension = "old" };

        pump.ParseEcuText();
        noInjector.ParseEcuText();

        Assert.Equal(("INJ (X 1)", "T 6x2", "V2", "12V"), (pump.Injector, pump.Tube, pump.Valve, pump.Tension));
        Assert.Equal(("", "T1", "V2", "old"), (noInjector.Injector, noInjector.Tube, noInjector.Valve, noInjector.Tension));
    }

    [Fact]
    public void TestDefinition_XmlRoundTrip_KeepsPhasesParametersAndResults()
    {
        var test = new TestDefinition { Name = "UP", ConditioningTimeSec = 5, MeasurementTimeSec = 3, MeasurementsPerSecond = 2.5, Order = 3 };
        var phase = new PhaseDefinition { Name = "Upstroke", IsCritical = true, Order = 1 };
        phase.Sends.Add(new TestParameter("RPM", 1000, 20));
        phase.Readies.Add(new TestParameter("T-in", 40, 5));
        var receive = new TestParameter("QOver", 35.5, 4) { Result = Measured(TestType.Up, 35.25) };
        receive.Result.Evaluate(35.5, 4);
        phase.Receives.Add(receive);
        test.Phases.Add(phase);

        var copy = TestDefinition.FromXml(test.ToXml());
        var parameter = new CanBusParameter { Name = "Status", MessageId = 0x301, ByteH = 1, Type = 2, IsReceive = true, P1 = 2, P4 = 1, Alpha = 0.5 };

        // Assert.Equivalent compares member by member, so phases, parameters and the evaluated
        // Result must all survive the XML.
        Assert.Equivalent(test, copy);
        Assert.Equivalent(parameter, CanBusParameter.FromXml(parameter.ToXml()));
    }
}
