/*
 * Tests that drive NoiseWin as a whole. Each test builds a 500 by 300 window, loads netlist lines,
 * runs calculate for a view mode, then checks the drawn bitmaps, the outnet text or the value
 * readout. Mode 0 draws the impedance, mode 1 the current gain and mode 2 the time plot. Expected
 * curves come from closed-form L and C formulas, mapped to pixels by the same axis scaling as the
 * plots. A curve passes if its red pixels lie within two rows of that result.
 */
using System;
using System.Drawing;
using Xunit;

// One test a job of the main window, through NoiseWin as MainForm joins it.
public class NoiseWinTests {
    /// <summary>
    /// The order is required: info_on first, then init_net, then each line (read_net must return 1
    /// for every one), and calculate last.
    /// </summary>
    static NoiseWin Run(int mode, int info, params string[] lines) {
        var win = new NoiseWin(500, 300);
        win.info_on = info;
        win.init_net();
        foreach (var line in lines) Assert.Equal(1, win.read_net(line));
        win.calculate(mode);
        return win;
    }

    // the middle of the red curve in column x
    static int RedY(Bitmap img, int x) {
        // Starts at -1 so an empty column is caught. The curve can be several rows thick, so the
        // middle is used: red at rows 40 to 44 gives 42.
        int top = -1, bottom = -1;
        for (int y = 0; y < img.Height; y++) {
            if (img.GetPixel(x, y).ToArgb() != Color.Red.ToArgb()) continue;
            if (top < 0) top = y;
            bottom = y;
        }
        Assert.True(top >= 0, "no red curve in column " + x);
        return (top + bottom) / 2;
    }

    /// <summary>
    /// Two rows either way covers the truncation in FreqY and the thickness of the line.
    /// </summary>
    static void RedNear(Bitmap img, int x, int y) {
        Assert.InRange(RedY(img, x), y - 2, y + 2);
    }

    /// <summary>
    /// Compares ARGB values over every pixel and returns at the first match.
    /// </summary>
    static bool Has(Bitmap img, Color c) {
        for (int x = 0; x < img.Width; x++)
            for (int y = 0; y < img.Height; y++)
                if (img.GetPixel(x, y).ToArgb() == c.ToArgb()) return true;
        return false;
    }

    // column x of the frequency plots is 10^(x/100 + 5.5) Hz, a value v stands at 100 - 50 log10(v)
    static double Omega(int x) {
        // For example, x = 0 gives about 316 kHz and x = 150 gives 10 MHz, 100 columns per decade.
        return 2 * Math.PI * Math.Pow(10, x / 100.0 + 5.5);
    }

    static int FreqY(double v) {
        // The cast truncates. v = 1 gives 100, v = 10 gives 50 and v = 0.1 gives 150.
        return (int)(100 - 50 * Math.Log10(v));
    }

    // 1 nH parallel 100 nF
    static double LparallelC(double w) {
        // |Z| = 1 / |ωC − 1/(ωL)|, which peaks at ω = 1e8 (about 15.9 MHz, column 170). At column
        // 150, ωC = 6.28 and 1/(ωL) = 15.9, so |Z| = 0.104 Ω and FreqY gives row 149.
        return 1 / Math.Abs(w * 100e-9 - 1 / (w * 1e-9));
    }

    [Fact]
    public void ReadNetNamesBadLinesAndKeepsTheGoodOnes() {
        var win = new NoiseWin(500, 300);
        win.init_net();
        // Comment lines and empty lines return 1, while an unknown keyword or a zero value returns
        // 0. The plot must still show only the accepted l and c.
        string[] lines = { "* net", "l 1n", "bad 1", "", "c 0", "c 100n" };
        int[] expected = { 1, 1, 0, 1, 0, 1 };
        for (int i = 0; i < lines.Length; i++) Assert.Equal(expected[i], win.read_net(lines[i]));
        win.calculate(0);
        RedNear(win.img_freq, 150, FreqY(LparallelC(Omega(150))));
    }

    [Fact]
    public void ImpedanceViewDrawsLParallelCWhereverTheSourceStands() {
        // The clock source comes first in one netlist and last in the other, and it must not
        // change the impedance curve.
        foreach (var net in new[] { new[] { "l 1n", "c 100n", "clk 100meg 1" }, new[] { "clk 100meg 1", "l 1n", "c 100n" } }) {
            var win = Run(0, 0, net);
            // Columns 50 and 150 lie below the resonance near column 170, and column 300 lies
            // above it.
            foreach (int x in new[] { 50, 150, 300 })
                RedNear(win.img_freq, x, FreqY(LparallelC(Omega(x))));
        }
    }

    [Fact]
    public void CurrentViewDrawsTheGainAtVcc() {
        var win = Run(1, 0, "l 1n", "c 100n");
        double w = Omega(150);
        // 1/|1 − ω²LC|: at column 150, ω²LC = 0.395, so the gain is 1.65, drawn at row 89.
        RedNear(win.img_freq, 150, FreqY(1 / Math.Abs(1 - w * w * 1e-9 * 100e-9)));
    }

    [Fact]
    public void TimeViewDrawsTheVoltageAtTheInternalNode() {
        // 500 mA at 1 MHz through 1 ohm: -500 mV at 250 ns, which the plot puts at 150 + 150 * 0.5
        var win = Run(2, 0, "r 1", "sin 1meg 500m");
        RedNear(win.img_time, 250, 225);
        // a source line in error drives nothing
        Assert.Equal(0, win.read_net("sin 1meg -500m"));
        win.calculate(2);
        // The refused line added nothing, so the plot stays where it was.
        RedNear(win.img_time, 250, 225);
    }

    [Fact]
    public void InfoDrawsTheNoiseBarsAndTheBoardCapacitor() {
        string[] net = { "l 10n", "pc 10u", "us 1m 1m 50m", "c 100n", "clk 50meg 100m" };
        var off = Run(0, 0, net);
        // With info_on at 0, neither the green nor the royal blue overlay is drawn.
        Assert.False(Has(off.img_freq, Color.Green));
        Assert.False(Has(off.img_freq, Color.RoyalBlue));
        var on = Run(0, 1, net);
        Assert.True(Has(on.img_freq, Color.Green));
        Assert.True(Has(on.img_freq, Color.RoyalBlue));
    }

    [Fact]
    public void NetlistIsSpiceAfterTheFrequencyViewsAndPwlAfterTheTimeView() {
        var win = Run(0, 0, "l 1n", "c 100n", "sin 1meg 1");
        // After a frequency view, outnet is SPICE. The sin source is written as a current source
        // with ac=1, the elements are numbered c1, then l2, and vdd closes the last node.
        Assert.Equal("* CLK : f=1meg i=1\r\n" +
                     "i0 n0 0 sin 0 1 1meg ac=1\r\n" +
                     "* C=100n\r\n" +
                     "c1 n0 0 100n\r\n" +
                     "* L=1n\r\n" +
                     "l2 n0 n1 1n\r\n" +
                     "vdd n1 0 0\r\n" +
                     ".tran 1n 1u\r\n" +
                     ".ac dec 100 300k 3g\r\n" +
                     ".end\r\n", win.outnet);
        win = Run(2, 0, "r 1", "sin 1meg 500m");
        // After the time view, outnet instead holds the plotted voltage as a PWL source, with the
        // −500 mV point at 250 ns.
        Assert.StartsWith("* Voltage PWL\r\nv0 n0 0 pwl\r\n+ 0 0\r\n", win.outnet);
        Assert.Contains("\r\n+ 250n -500m\r\n", win.outnet);
        Assert.EndsWith("\r\n.end\r\n", win.outnet);
    }

    [Fact]
    public void ReadoutNamesThePointUnderTheMouse() {
        var win = Run(0, 0, "l 1n", "c 100n");
        // The readout has the form "Zin(f,z)". Substring(4, Length − 5) strips "Zin(" and ")", and
        // the z value must match the formula within 2%.
        string txt = win.value(0, 150, RedY(win.img_freq, 150));
        Assert.StartsWith("Zin(", txt);
        string[] point = txt.Substring(4, txt.Length - 5).Split(',');
        double z = LparallelC(2 * Math.PI * Unit.ParseValue(point[0]));
        Assert.InRange(Unit.ParseValue(point[1]), z * 0.98, z * 1.02);
        // the red curve of the current view is the gain at Vcc, the other one at the board capacitor
        win = Run(1, 0, "l 10n", "pc 10u", "c 100n");
        Assert.StartsWith("IGvcc(", win.value(1, 150, RedY(win.img_freq, 150)));
    }
}
