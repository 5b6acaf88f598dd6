using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

class NoiseWin {
    /// <summary>
    /// Width of the time-domain window in seconds, so 400 ns. calc_time divides it into 400 steps
    /// of 1 ns, and draw_time labels the time grid from it.
    /// </summary>
    private static double timescale = 400e-9;

    private Thread th1, th2, th3, th4;

    private Impedance imp;
    /// <summary>
    /// Sample arrays for the frequency plot, indexed 0..499. f holds each frequency, z1 what
    /// calculate returns, z2 and z3 the magnitudes of the PCB impedance and current, and z4 the
    /// magnitude of curall.
    /// </summary>
    private double[] f, z1, z2, z3, z4, nz;
    /// <summary>
    /// Sample arrays for the time plot. Only indices 0..399 are filled: t is time, v1 what
    /// calc_voltage returns, v2 the PCB voltage and i1 the PCB amplitude.
    /// </summary>
    private double[] t, v1, v2, i1;

	private int X, Y;
    private CapText captext;
    private Font font;
    private Pen redPen, greenPen, bluePen, yellowPen, grayPen;
    private SolidBrush grayBrush, goldBrush;
    private SolidBrush redBrush, blueBrush, greenBrush, yellowBrush;
	public Bitmap img_freq, img_time;
	public string outnet;
	public int info_on;

	/// <summary>
	/// Maps a frequency to a pixel column at 100 px per decade, offset so that 10^5.5 lands on
	/// column 0. Because f[i] = 10^((i+50)/100+5), x2i(f[i]) comes out as i, so sample index and
	/// pixel column are the same. Non-positive input gives column 0.
	/// </summary>
	private int x2i(double x) {
		return x > 0 ? (int)((Math.Log10(x) - 5) * 100 - 50) : 0;
	}
	/// <summary>
	/// Logarithmic vertical scale at 50 px per decade with 1.0 at row 100. For example 10 maps to
	/// 50 and 1e-3 to 250. Values at or below 1e-5 are pinned to 300 and values at or above 1e3 to
	/// 0.
	/// </summary>
	private int y2j(double y) {
		return y <= 1.0e-5 ? 300 : y >= 1.0e3 ? 0 : (int)(100 - Math.Log10(y) * 50);
	}
	/// <summary>
	/// Linear vertical scale at 150 px per unit with 0 at row 150. For example 1 maps to 0 and -0.5
	/// to 225. Input at or above 3 returns 0, and input at or below -1 returns 300.
	/// </summary>
	private int y2jv(double y) {
		if (y >= 3.0) return 0;
		return y > (-1.0) ? (int)(150 - 150*y) : 300;
	}
	/// <summary>
	/// Maps a phase in radians to a row, with 0 at row 150 and pi/2 at row 50.
	/// </summary>
	private int y2jp(double y) {
		return (int)(150 - (200 * y / Unit.Pi));
	}

    /// <summary>
    /// Each of the four workers fills a disjoint quarter of the 500 samples, and all are joined
    /// before any array is read. After that, calc_noise runs on the shared imp, and label entries
    /// are prepended to the captext list, so the list ends up in reverse order of creation.
    /// </summary>
    private void calc_freq() {
        th1 = new Thread(calc_freq1); th1.Start();
        th2 = new Thread(calc_freq2); th2.Start();
        th3 = new Thread(calc_freq3); th3.Start();
        th4 = new Thread(calc_freq4); th4.Start();
        th1.Join();
        th2.Join();
        th3.Join();
        th4.Join();

        imp.calc_noise();

        int i;
        double work;
        captext = null;
        for (i=0; imp.frequency(i)>0; i++) {
            double x = imp.frequency(i), ny = imp.noise(i), zy = imp.current(i);
            // Noise points outside 1e-4..1e3 get no capacitance label, as do points where estimate
            // returns a non-positive value.
            if (ny < 1.0e-4 || 1.0e3 < ny) continue;
            double C = imp.estimate(x);
            if (C <= 0) continue;
            captext = new CapText(captext);
            captext.text = Unit.FormatValue(C);
			captext.x = x2i(x);
			captext.y = y2j(ny) - 10;
			captext.y2 = y2j(zy) - 10;
        }

        // search local maximum
        int flag = 0;
        // The flag is set while z1 is rising. The first drop after a rise marks sample i-1 as a
        // local peak, so a plateau followed by a drop also counts. The label is placed at column
        // i-1 but takes its height and estimate from sample i.
        for (i=1; i<500; i++) {
            if (z1 [i] >= z1 [i-1]) flag = 1;
            else if (flag > 0) {
                flag = 0;
                work = imp.estimate(f[i]);
                if (work <= 0) continue;
                captext = new CapText(captext);
                captext.text = Unit.FormatValue(work);
                captext.x = i - 1;
				captext.y = y2j(z1[i]) - 10;
				captext.y2 = y2j(z4[i]) - 10;
            }
        }
    }

    /// <summary>
    /// calc_noise runs before the workers start, so every clone made inside them copies the noise
    /// state.
    /// </summary>
    private void calc_time() {
        imp.calc_noise();
        th1 = new Thread(calc_time1); th1.Start();
        th2 = new Thread(calc_time2); th2.Start();
        th3 = new Thread(calc_time3); th3.Start();
        th4 = new Thread(calc_time4); th4.Start();
        th1.Join();
        th2.Join();
        th3.Join();
        th4.Join();
    }

    /// <summary>
    /// Works on its own clone because calculate leaves per-frequency results in PcbImpedance,
    /// PcbCurrent and curall. Sharing imp across threads would mix those results. This worker
    /// covers samples 0..124, starting at 10^5.5.
    /// </summary>
    private void calc_freq1() {
        Impedance imp1 = imp.Clone();
        for (int i=0; i<125; i++) {
            f[i] = Math.Pow(10, (i + 50) / 100.0 + 5);
            z1 [i] = imp1.calculate(f[i]);
            z2 [i] = imp1.PcbImpedance.Magnitude();
            z3 [i] = imp1.PcbCurrent.Magnitude();
            z4 [i] = imp1.curall.Magnitude();
        }
    }

    /// <summary>
    /// Same as calc_freq1 for samples 125..249.
    /// </summary>
    private void calc_freq2() {
        Impedance imp1 = imp.Clone();
        for (int i=125; i<250; i++) {
            f[i] = Math.Pow(10, (i + 50) / 100.0 + 5);
            z1 [i] = imp1.calculate(f[i]);
            z2 [i] = imp1.PcbImpedance.Magnitude();
            z3 [i] = imp1.PcbCurrent.Magnitude();
            z4 [i] = imp1.curall.Magnitude();
        }
    }

    /// <summary>
    /// Same as calc_freq1 for samples 250..374.
    /// </summary>
    private void calc_freq3() {
        Impedance imp1 = imp.Clone();
        for (int i=250; i<375; i++) {
            f[i] = Math.Pow(10, (i + 50) / 100.0 + 5);
            z1 [i] = imp1.calculate(f[i]);
            z2 [i] = imp1.PcbImpedance.Magnitude();
            z3 [i] = imp1.PcbCurrent.Magnitude();
            z4 [i] = imp1.curall.Magnitude();
        }
    }

    /// <summary>
    /// Same as calc_freq1 for samples 375..499, ending near 10^10.49.
    /// </summary>
    private void calc_freq4() {
        Impedance imp1 = imp.Clone();
        for (int i=375; i<500; i++) {
            f[i] = Math.Pow(10, (i + 50) / 100.0 + 5);
            z1 [i] = imp1.calculate(f[i]);
            z2 [i] = imp1.PcbImpedance.Magnitude();
            z3 [i] = imp1.PcbCurrent.Magnitude();
            z4 [i] = imp1.curall.Magnitude();
        }
    }

    /// <summary>
    /// Fills samples 0..99 at 1 ns steps. PcbVoltage and PcbAmplitude are read straight after
    /// calc_voltage, because that call is what sets them on the clone.
    /// </summary>
    private void calc_time1() {
        Impedance imp1 = imp.Clone();
        double est = timescale/400;
        double i = 0;
        for (int j=0; j<100; j++) {
            t [j] = i;
            v1 [j] = imp1.calc_voltage(i);
            v2 [j] = imp1.PcbVoltage;
            i1 [j] = imp1.PcbAmplitude;
            i += est;
        }
    }

    private void calc_time2() {
        Impedance imp1 = imp.Clone();
        double est = timescale/400;
        // Starts at 100 steps rather than carrying on from another thread, so each quarter's times
        // depend only on its own index range.
        double i = est * 100;
        for (int j=100; j<200; j++) {
            t [j] = i;
            v1 [j] = imp1.calc_voltage(i);
            v2 [j] = imp1.PcbVoltage;
            i1 [j] = imp1.PcbAmplitude;
            i += est;
        }
    }

    /// <summary>
    /// Covers samples 200..299, starting at 200 ns.
    /// </summary>
    private void calc_time3() {
        Impedance imp1 = imp.Clone();
        double est = timescale/400;
        double i = est * 200;
        for (int j=200; j<300; j++) {
            t [j] = i;
            v1 [j] = imp1.calc_voltage(i);
            v2 [j] = imp1.PcbVoltage;
            i1 [j] = imp1.PcbAmplitude;
            i += est;
        }
    }

    /// <summary>
    /// Covers samples 300..399, the last samples drawn and exported.
    /// </summary>
    private void calc_time4() {
        Impedance imp1 = imp.Clone();
        double est = timescale/400;
        double i = est * 300;
        for (int j=300; j<400; j++) {
            t [j] = i;
            v1 [j] = imp1.calc_voltage(i);
            v2 [j] = imp1.PcbVoltage;
            i1 [j] = imp1.PcbAmplitude;
            i += est;
        }
    }

    /// <summary>
    /// Mode 0 draws the impedance curves z1 and z2, and any other mode draws the current curves z4
    /// and z3. The bitmap is redrawn from scratch each time, and outnet is set from imp at the end.
    /// </summary>
    private void draw_freq(int mode) {
        var g = Graphics.FromImage(img_freq);
		g.Clear(Color.Black);

        // Horizontal grid lines for 1e-3 up to 10 fall on rows 250, 200, 150, 100 and 50.
        for (double f = 1.0e-3; f < 50; f*=10) {
            int y = y2j(f);
            g.DrawLine(grayPen, 0, y, 500, y);
            var ff = Unit.FormatValue(f);
            g.DrawString(ff, font, grayBrush, 1, y);
            g.DrawString(ff, font, grayBrush, 460, y);
        }

        // Vertical grid lines for 1e5 up to 1e9 fall on columns -50, 50, 150, 250 and 350, so the
        // first one lies off the left edge.
        for (double f = 1.0e5; f < 5.0e9; f*=10) {
            int x = x2i(f);
            g.DrawLine(grayPen, x, 0, x, 300);
            var ff = Unit.FormatValue(f);
            g.DrawString(ff, font, grayBrush, x, 1);
        }

        if (info_on != 0) {
            int i = 0, j;
            // The discrete frequencies in imp are read until the first non-positive value, and
            // each one becomes a green bar from its value down to row 300.
            if (imp.frequency(0) > 0) {
                do {
                    double vi = imp.noise(i);
                    if (mode == 0) {
                        j = y2j(vi);
                        g.DrawLine(greenPen, x2i(imp.frequency(i)), j, x2i(imp.frequency(i)), 300);
                    } else {
                        vi = imp.current(i);
                        j = y2j(vi);
                        g.DrawLine(greenPen, x2i(imp.frequency(i)), j, x2i(imp.frequency(i)), 300);
                    }
                    i++;
                } while (imp.frequency(i) > 0);
            }
        }

        // Because column equals index, each segment joins sample i-1 to sample i. The PCB curve is
        // drawn first, so the red internal curve lies on top of it.
        for (int i=1;i<500; i++) {
		    if (mode == 0) {
				if (info_on != 0 && imp.HasPcb != 0) {
					int y2 = y2j(z2[i]);
					int y3 = y2j(z2[i-1]);
					g.DrawLine(bluePen, i-1, y3, i, y2);
				}
			    int y = y2j(z1[i]);
			    int y1 = y2j(z1[i-1]);
			    g.DrawLine(redPen, i-1, y1, i, y);
		    } else {
				if (info_on != 0 && imp.HasPcb != 0) {
					int y2 = y2j(z3[i]);
					int y3 = y2j(z3[i-1]);
					g.DrawLine(yellowPen, i-1, y3, i, y2);
				}
			    int y = y2j(z4[i]);
			    int y1 = y2j(z4[i-1]);
			    g.DrawLine(redPen, i-1, y1, i, y);
		    }
        }

        if (info_on != 0) {
            // The same label list is drawn in both modes. Mode 0 uses y, which is based on noise
            // or z1, and mode 1 uses y2, which is based on current or z4.
            CapText ctp = captext;
            if (mode == 0) {
				if (ctp != null) {
					do {
						g.DrawString(ctp.text, font, goldBrush, ctp.x, ctp.y);
						ctp = ctp.next;
					} while (ctp != null);
				}
                g.DrawString("Impedance @ Internal", font, redBrush, 4, 14);
                if (imp.HasPcb != 0)
                    g.DrawString("Impedance @ PC",  font, blueBrush, 4, 24);
                g.DrawString("Voltage @ Internal", font, greenBrush, 4, 34);
            } else {
				if (ctp != null) {
					do {
						g.DrawString(ctp.text, font, goldBrush, ctp.x, ctp.y2);
						ctp = ctp.next;
					} while (ctp != null);
				}
                g.DrawString("Current gain @ Vcc", font, redBrush, 4, 14);
                if (imp.HasPcb != 0) {
                    g.DrawString("Current gain @ PC",  font, yellowBrush, 4, 24);
                    g.DrawString("Current @ PC", font, greenBrush, 4, 34);
                } else
                    g.DrawString("Current @ Vcc", font, greenBrush, 4, 34);
            }
        }

        g.DrawRectangle(grayPen, 0, 0, 400, 300);

		outnet = imp.out_net();
    }

	/// <summary>
	/// Draws one pixel per nanosecond sample, then rebuilds outnet as a piecewise-linear voltage
	/// source. The export replaces whatever draw_freq last stored in outnet.
	/// </summary>
	private void draw_time() {
        var g = Graphics.FromImage(img_time);
		g.Clear(Color.Black);

        int y;
        int i;

        // Rows 225, 150, 75 and 0 are labelled -0.5, 0, 0.5 and 1, which matches y2jv.
        for (i=1; i<=4; i++) {
            y = i*300/4;
            var yy = 300 - y;
            g.DrawLine(grayPen, 0, yy, 400, yy);
            var xx = Unit.FormatValue(i/2.0 - 1);
            g.DrawString(xx, font, grayBrush, 1, yy+1);
        }
        // Columns 0, 100, 200 and 300 are labelled 0, 100 ns, 200 ns and 300 ns.
        for (i=0; i<4; i++) {
            y = i*400/4;
            var xx = y;
            g.DrawLine(grayPen, xx, 0, xx, 300);
            var yy = Unit.FormatValue(timescale*i/4);
            g.DrawString(yy, font, grayBrush, xx, 289);
        }

        for (i=1; i<400;i++) {
        	if (info_on != 0 && imp.HasPcb != 0) {
			    y = y2jv(i1 [i]);
			    int y4 = y2jv(i1 [i-1]);
			    g.DrawLine(yellowPen, i-1, y4, i, y);
			    int y2 = y2jv(v2 [i]);
			    int y3 = y2jv(v2 [i-1]);
			    g.DrawLine(bluePen, i-1, y3, i, y2);
			}
		    y = y2jv(v1 [i]);
		    int y1 = y2jv(v1 [i-1]);
		    g.DrawLine(redPen, i-1, y1, i, y);
        }

        if (info_on != 0) {
            g.DrawString("Voltage @ Internal",  font, redBrush, 4, 14);
            if (imp.HasPcb != 0) {
                g.DrawString("Voltage @ PC", font, blueBrush, 4, 24);
                g.DrawString("Current @ PC", font, yellowBrush, 4, 34);
            }
        }

        g.DrawRectangle(grayPen, 0, 0, 400, 300);

        outnet = "* Voltage PWL\r\n" +
					"v0 n0 0 pwl\r\n";
        // Each of the 400 samples becomes a continuation line holding a time and a voltage, so the
        // text grows linearly with the sample count.
        for (int j=0; j<400; j++) {
            outnet = outnet +
              "+ " + Unit.FormatValue(t [j]) + " " + Unit.FormatValue(v1 [j]) + "\r\n";
        }
        outnet = outnet + ".end\r\n";
    }

	/// <summary>
	/// The arrays are sized for the 500 frequency samples and the time arrays reuse that size. The
	/// bitmaps get one extra pixel in each direction so the border rectangle stays inside them.
	/// </summary>
	public NoiseWin(int sizeX, int sizeY) {
		imp = new Impedance();
        imp.Reset();

		X = sizeX;
		Y = sizeY;
		captext = null;
        img_freq = new Bitmap(sizeX+1, sizeY+1);
        img_time = new Bitmap(X+1, Y+1);
		outnet = "";
		info_on = 0;

        f  = new double[500];
        z1 = new double[500];
        z2 = new double[500];
        z3 = new double[500];
        z4 = new double[500];
        nz = new double[500];
        t  = new double[500];
        v1 = new double[500];
        v2 = new double[500];
        i1 = new double[500];

		// The last argument is the GDI character set, set to 128.
		font = new Font("Meiryo UI", 10, FontStyle.Regular, GraphicsUnit.Point, 128);
		redPen   = new Pen(Color.Red); redPen.Width = 2;
		greenPen = new Pen(Color.Green); greenPen.Width = 3;
		bluePen  = new Pen(Color.RoyalBlue); bluePen.Width = 1;
		yellowPen = new Pen(Color.DarkOliveGreen); yellowPen.Width = 1;
		grayPen  = new Pen(Color.Gray); grayPen.Width = 1;
		grayBrush = new SolidBrush(Color.Gray);
		goldBrush = new SolidBrush(Color.DarkGoldenrod);
		redBrush = new SolidBrush(Color.Red);
		blueBrush = new SolidBrush(Color.RoyalBlue);
		greenBrush = new SolidBrush(Color.Green);
		yellowBrush = new SolidBrush(Color.DarkOliveGreen);
	}

	public void init_net() {
		imp.Reset();
	}

	/// <summary>
	/// Hands one line of netlist text to imp. Its result is passed back unchanged.
	/// </summary>
	public int read_net(string text) {
		return imp.read_line(text);
	}

	/// <summary>
	/// Modes 0 and 1 share one frequency sweep and differ only in drawing. Any other mode runs the
	/// time sweep.
	/// </summary>
	public void calculate(int mode) {
		if (mode == 0 || mode == 1) {
			calc_freq();
			draw_freq(mode);
		} else {
			calc_time();
			draw_time();
		}
	}

	/// <summary>
	/// Hit-tests a point against the curves and returns a text of the form name(x value, y value),
	/// or an empty string. Since x2i(f[ss]) equals ss, the column test compares x directly with ss,
	/// and both axes allow a tolerance of 2 px.
	/// </summary>
	public string value(int mode, int x, int y) {
		int j, ss;
		string txt = "";

		if (mode == 0) {
			for (ss=0; ss<500; ss++) {
				// Only columns within 2 px of x go on to the vertical test.
				if (Math.Abs(-x + ss) > 2) continue;
				int xx = y2j(z1[ss]);
				if (Math.Abs(xx - y) <= 2) {
					txt = "Zin(" + Unit.FormatValue(f[ss]) + "," + Unit.FormatValue(z1[ss]) + ")";
					break;
				} else {
					xx = y2j(z2[ss]);
					if (Math.Abs(xx - y) <= 2) {
						txt = "Zpc(" + Unit.FormatValue(f[ss]) + "," + Unit.FormatValue(z2[ss]) + ")";
						break;
					}
				}
			}
			// This search runs after the curve search and is not skipped when a curve matched, so
			// a nearby noise bar overrides a curve hit.
			if (info_on != 0) {
				for (j=0; imp.frequency(j)>0; j++) {
					int v = x2i(imp.frequency(j));
					if (Math.Abs(v - x) > 2)
						continue;
					v = y2j(imp.noise(j));
					if (Math.Abs(v - y) <= 2) {
						txt = "Vin(" + Unit.FormatValue(imp.frequency(j)) + "," + Unit.FormatValue(imp.noise(j)) + ")";
						break;
					}
				}
			}
		} else if (mode == 1) {
			for (ss=0; ss<500; ss++) {
				if (Math.Abs(-x + ss) > 2) continue;
				int xx = y2j(z3[ss]);
				if (Math.Abs(xx - y) <= 2) {
					txt = "IGpc(" + Unit.FormatValue(f[ss]) + "," + Unit.FormatValue(z3[ss]) + ")";
					break;
				} else {
					xx = y2j(z4[ss]);
					if (Math.Abs(xx - y) <= 2) {
						txt = "IGvcc(" + Unit.FormatValue(f[ss]) + "," + Unit.FormatValue(z4[ss]) + ")";
						break;
					} else if (info_on != 0) {
						// This search runs for each column that misses both curves. Its break
						// leaves only this inner loop, so later columns keep being tested and can
						// replace the text.
						for (j=0; imp.frequency(j)>0; j++) {
							int v = x2i(imp.frequency(j));
							if (Math.Abs(v - x) > 2)
								continue;
							v = y2j(imp.current(j));
							if (Math.Abs(v - y) <= 2) {
								txt = "I(" + Unit.FormatValue(imp.frequency(j)) + "," + Unit.FormatValue(imp.current(j)) + ")";
								break;
							}
						}
					}
				}
			}
		} else if (mode == 2) {
			// Columns past 399 hold no time samples, and their zero values map to row 150.
			for (ss=0; ss<500; ss++) {
				if (Math.Abs(-x + ss) > 2) continue;
				int xx = y2jv(v1[ss]);
				if (Math.Abs(xx - y) <= 2) {
					txt = "Vin(" + Unit.FormatValue(t[ss]) + "," + Unit.FormatValue(v1[ss]) + ")";
					break;
				} else {
					xx = y2jv(v2[ss]);
					if (Math.Abs(xx - y) <= 2) {
						txt = "Vpc(" + Unit.FormatValue(t[ss]) + "," + Unit.FormatValue(v2[ss]) + ")";
						break;
					} else {
						xx = y2jv(i1[ss]);
						if (Math.Abs(xx - y) <= 2) {
							txt = "Ipc(" + Unit.FormatValue(t[ss]) + "," + Unit.FormatValue(i1[ss]) + ")";
							break;
						}
					}
				}
			}
		}
		return txt;
	}

}
