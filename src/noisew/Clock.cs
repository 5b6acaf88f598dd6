/*
 * Keeps a 100-bin frequency grid into which each instance sums voltage and current values, plus
 * two static 19-entry factor tables that scale a given frequency or current by index. The
 * constructor calls Initialize to build the grid and clear the totals, and Accumulate then adds
 * each sample into the bin its frequency falls in.
 */
using System;

class Clock {
    public static int tblsize = 100;
    public static int fmax = 19;
    private static double[] fclk = new double[fmax];
    private static double[] pclk = new double[fmax];

    public double[] FrequencyTable = new double[tblsize];
    public double[] VoltageTable = new double[tblsize];
    public double[] itbl = new double[tblsize];

    public Clock() {
        Initialize();
    }

    /// <summary>
    /// Bin k holds 10^((k+1)*0.05+5), so each bin is 10^0.05 times the one before, from 10^5.05 up
    /// to 10^10; calling this again also clears every accumulated total.
    /// </summary>
    public void Initialize() {
        int i = 0;

        do {
            ++i;
            FrequencyTable[i - 1] = Math.Pow(10.0, i * 5.0 / 100.0 + 5.0);
            itbl[i - 1] = 0.0;
            VoltageTable[i - 1] = 0.0;
        } while (i < tblsize);
    }

    public void Accumulate(double f, double v, double c) {
        int i;

        if (f > 0.0) {
            // Stops at the first bin not below f: f = 2e5 passes 10^5.30 (about 199526) and lands
            // in bin 6 (10^5.35); an f above 10^10 runs off the end and is dropped.
            for (i = 0; i < tblsize && f > FrequencyTable[i]; ++i);
            if (i < tblsize) {
                VoltageTable[i] = VoltageTable[i] + v;
                itbl[i] = itbl[i] + c;
            }
        }
    }

    /// <summary>
    /// An index outside 0 to 18 gives -1 instead of an exception; current behaves the same way.
    /// </summary>
    public double frequency(int n, double f) {
        if (n >= 0 && n < fmax) return fclk[n] * f;
        return -1.0;
    }

    public double current(int n, double p) {
        if (n >= 0 && n < fmax) return pclk[n] * p;
        return -1.0;
    }

    static Clock() {
        fclk[0] = 0.1;
        pclk[0] = 0.01;
        fclk[1] = 0.11;
        pclk[1] = 0.01;
        fclk[2] = 0.12;
        pclk[2] = 0.02;
        fclk[3] = 0.14;
        pclk[3] = 0.02;
        fclk[4] = 0.17;
        pclk[4] = 0.02;
        fclk[5] = 0.20;
        pclk[5] = 0.02;
        fclk[6] = 0.25;
        pclk[6] = 0.02;
        fclk[7] = 0.33;
        pclk[7] = 0.02;
        fclk[8] = 0.50;
        pclk[8] = 0.20;
        fclk[9] = 1.0;
        pclk[9] = 0.48;
        fclk[10] = 2.0;
        pclk[10] = 0.28;
        fclk[11] = 3.0;
        pclk[11] = 0.22;
        fclk[12] = 4.0;
        pclk[12] = 0.18;
        fclk[13] = 5.0;
        pclk[13] = 0.15;
        fclk[14] = 6.0;
        pclk[14] = 0.12;
        fclk[15] = 7.0;
        pclk[15] = 0.10;
        fclk[16] = 8.0;
        pclk[16] = 0.09;
        fclk[17] = 9.0;
        pclk[17] = 0.08;
        fclk[18] = 10.0;
        pclk[18] = 0.07;
    }
}
