/*
 * Tests the rules that NoiseWin relies on in Impedance and Unit. They cover value parsing and
 * formatting, which lines read_line refuses, and the derived element values written to out_net.
 * They also check the single-frequency impedance from calculate, the noise spectrum from
 * calc_noise, and the capacitor that estimate proposes.
 */
using System;
using Xunit;

// The rules that the jobs rest on, through Impedance as NoiseWin holds it.
public class RuleTests {
    /// <summary>
    /// Every line must be accepted, returning 1.
    /// </summary>
    static Impedance Read(params string[] lines) {
        var imp = new Impedance();
        foreach (var line in lines) Assert.Equal(1, imp.read_line(line));
        return imp;
    }

    static void Near(double expected, double actual) {
        // The tolerance is a millionth of |expected|, so an expected 0 would need exact equality.
        Assert.InRange(actual, expected - Math.Abs(expected) * 1e-6, expected + Math.Abs(expected) * 1e-6);
    }

    [Fact]
    public void UnitPrefixesParseAndFormat() {
        Near(1e-15, Unit.ParseValue("1f"));
        Near(4.7e-3, Unit.ParseValue("4.7m"));
        Near(2.2e6, Unit.ParseValue("2.2meg"));
        Near(47, Unit.ParseValue("47"));
        // An unknown suffix is ignored and a non-number gives 0.
        Near(3, Unit.ParseValue("3q"));
        Assert.Equal(0, Unit.ParseValue("x"));
        Assert.Equal("1n", Unit.FormatValue(1e-9));
        // Formatting keeps three significant digits and the sign.
        Assert.Equal("1.23k", Unit.FormatValue(1234));
        Assert.Equal("4.7meg", Unit.FormatValue(4.7e6));
        Assert.Equal("-500m", Unit.FormatValue(-0.5));
        Assert.Equal("0", Unit.FormatValue(0));
    }

    [Fact]
    public void ReadLineRefusesMissingFieldsAndValuesNotAboveZero() {
        var imp = new Impedance();
        // Refused here: an unknown keyword, missing fields, a zero or negative value, and a zero
        // frequency.
        foreach (var line in new[] { "x 1", "l", "c 0", "r -1", "rp", "clk 100meg", "sin 0 1", "flat 0" })
            Assert.Equal(0, imp.read_line(line));
        // A refused line still appears in the netlist, followed by an error marker.
        Assert.Contains("* C=0\r\n*** ERROR ***\r\n", imp.out_net());
    }

    [Fact]
    public void MicrostripGetsZ0AndDelayFromWidthHeightAndEr() {
        // W >= H with the default er 4.5, then W < H with er 4
        Assert.Contains("* US : Z0=70.1 TD=60p L=4.21n C=856f er=4.5\r\n", Read("us 1m 1m 10m").out_net());
        Assert.Contains("* US : Z0=99.4 TD=56p L=5.56n C=563f er=4\r\n", Read("us 0.5m 1m 10m 4").out_net());
        var imp = new Impedance();
        // A missing length and a zero height are both refused.
        Assert.Equal(0, imp.read_line("us 1m 1m"));
        Assert.Equal(0, imp.read_line("us 1m 0 10m"));
    }

    [Fact]
    public void FerriteBeadIsItsResistanceAtItsFrequency() {
        var imp = Read("fb 100 100meg");
        Near(100, imp.calculate(100e6));
        // At 100 MHz, ωL = 318n × 6.28e8 = 200 Ω and 1/(ωC) = 200 Ω. L and C cancel, leaving the
        // 100 Ω resistance.
        Assert.Contains("r0 n0 n1 100\r\nl1 n0 n1 318n\r\nc2 n0 n1 7.96p\r\n", imp.out_net());
        Assert.Equal(0, imp.read_line("fb 100"));
        Assert.Equal(0, imp.read_line("fb 0 100meg"));
    }

    [Fact]
    public void BoardCapacitorDefaultsItsInductanceAndResistance() {
        Assert.Contains("* PC : C=1u L=459p R=9.83m n=1\r\n", Read("pc 1u").out_net());
        // With n = 2, C doubles while R and L halve, as two capacitors side by side.
        Assert.Contains("* PC : C=1u L=1n R=10m n=2\r\nc0 n0 a0 2u\r\nr1 a0 b0 5m\r\nl2 b0 0 500p\r\n",
                        Read("pc 1u 2 1n 10m").out_net());
        Assert.Equal(0, new Impedance().read_line("pc 0"));
    }

    [Fact]
    public void ClockSpectrumAddsUpItsHarmonics() {
        // the 19 harmonics of a clock carry 2.11 times its current
        var imp = Read("r 2", "clk 100meg 1");
        // A negative clock current is refused.
        Assert.Equal(0, imp.read_line("clk 100meg -1"));
        imp.calc_noise();
        double v = 0, i = 0;
        for (int n = 0; n < 100; n++) {
            v += imp.noise(n);
            i += imp.current(n);
        }
        // With 2 Ω the voltage is twice the current in every bin.
        Near(4.22, v);
        Near(2.11, i);
        string net = imp.out_net();
        Assert.Contains("i0 n0 0 sin 0 10m 10meg ac=1\r\n", net);
        Assert.Contains("i9 n0 0 sin 0 480m 100meg\r\n", net);
        Assert.Contains("i18 n0 0 sin 0 70m 1g\r\n", net);

        imp = Read("r 2", "flat 1m");
        imp.calc_noise();
        // A flat source puts 1 mA into each of the 100 bins, giving 2 mV at 2 Ω.
        for (int n = 0; n < 100; n++) Near(2e-3, imp.noise(n));
    }

    [Fact]
    public void EstimateFindsTheCapacitorThatLowersTheImpedance() {
        string[] net = { "l 10n", "pc 100u", "l 1n" };
        double z = Read(net).calculate(10e6);
        double c = Read(net).estimate(10e6);
        Assert.True(c > 0);
        // four of it beside the board capacitor, as the estimate puts them
        Assert.True(Read("l 10n", "pc 100u", "pc " + Unit.FormatValue(c) + " 4", "l 1n").calculate(10e6) < z * 0.99);
        // An inductor alone gives no capacitor.
        Assert.Equal(0, Read("l 1u").estimate(10e6));
    }
}
