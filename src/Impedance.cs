/*
 * Models a chain of circuit elements, read from text lines, as cascaded two-port matrices, and
 * derives impedance, noise spectra and time-domain voltage from the current sources in the same
 * chain. read_line prepends each element to the singly linked NET list, so the list runs from the
 * newest line back to the first. calculate walks that list at one frequency and leaves its
 * matrices and result fields set; calc_noise, calc_voltage and estimate all call it and read those
 * fields afterwards, so it must run first. out_net renders the same list as a SPICE netlist.
 */
using System;

class Impedance
{
    /// <summary>
    /// Preferred multipliers in descending order, ending with 0.0 as the terminator that stops the
    /// inner loop in estimate.
    /// </summary>
    static double []E6;
    NET net;
    Clock clk;
    /// <summary>
    /// Cascade of every passive element; zlsi collects the elements met before the first PC element
    /// in list order, and zpcb collects that PC element and all that follow.
    /// </summary>
    TwoPort	zall;
    TwoPort   zpcb;
    TwoPort   zlsi;
    public int    HasPcb;
    public Complex impall;
    public Complex PcbImpedance;
    public Complex curall;
    public Complex PcbCurrent;
    public double volt;
    public double PcbVoltage;
    public double PcbAmplitude;
    static Impedance()
    {
	E6 = new double[8];
	E6[0] = 10.0;
	E6[1] = 6.8;
	E6[2] = 4.7;
	E6[3] = 3.3;
	E6[4] = 2.2;
	E6[5] = 1.5;
	E6[6] = 1.0;
	E6[7] = 0.0;
    }
    public Impedance()
    {
	net = null;
	clk = new Clock();
	PcbAmplitude = 0;
	PcbVoltage = 0;
	volt = 0;
	HasPcb = 0;
    }
    public void Reset()
    {
	net = null;
	clk.Initialize();
    }
    /// <summary>
    /// Builds the three cascades at angular frequency 2πf and returns the magnitude of
    /// Element12/Element22 of the full cascade. Source elements (CLK, SIN, FLAT) are skipped, and
    /// an unknown key marks the element as an error so later calls skip it too.
    /// </summary>
    public double calculate(double f)
    {
	NET  p;
	Complex    tmp;
	double w;
	TwoPort    zall_add;
	TwoPort    zpcb_add;
	TwoPort    zlsi_add;
	double n;
	int flg = 0;
	HasPcb = 0;
	zall.SetIdentity();
	zpcb.SetIdentity();
	zlsi.SetIdentity();
	tmp = new Complex();
	tmp.SetUnity();
	zall_add = new TwoPort();
	zpcb_add = new TwoPort();
	zlsi_add = new TwoPort();
	zall_add.SetIdentity();
	w = Unit.TwoPi * f;
	p = net;
	if (p != null) {
	    do {
		if (p.ferr==0) {
		    bool known = true;
		    switch (p.key) {
		    case KEY.US:
			// The element is split into five sections, each a series L/5 followed by a shunt C/5,
			// and the product below cascades those five sections.
			tmp.SetInductor(w, p.Inductance / 5.0);
			zpcb_add.series(tmp);
			tmp.SetCapacitor(w, p.Capacitance / 5.0);
			zlsi_add.parallel(tmp);
			zall_add = zpcb_add * zlsi_add
			    * zpcb_add * zlsi_add
			    * zpcb_add * zlsi_add
			    * zpcb_add * zlsi_add
			    * zpcb_add * zlsi_add;
			break;
		    case KEY.PC:
			// From here on, every known element goes into zpcb instead of zlsi.
			HasPcb = 1;
			// The PC element stands for n copies in parallel, so L and R are divided by n and C is
			// multiplied by n; for example, n=4 with C=100n and L=1n gives 400n and 0.25n.
			n = p.Multiplicity;
			tmp.SeriesLcr(w,
				  p.Inductance			/ n,
				  p.Capacitance * n,
				  p.Resistance			/ n);
			zall_add.parallel(tmp);
			break;
		    case KEY.L:	
			tmp.SetInductor(w, p.Inductance);
			zall_add.series(tmp);
			break;
		    case KEY.C:
			tmp.SetCapacitor(w, p.Capacitance);
			zall_add.parallel(tmp);
			break;
		    case KEY.R:	
			tmp.SetReal(p.Resistance);
			zall_add.series(tmp);
			break;
		    case KEY.RP:
			tmp.SetReal(p.Resistance);
			zall_add.parallel(tmp);
			break;
		    case KEY.FB:
			tmp.ParallelLcr(w,
				  p.Inductance,
				  p.Capacitance,
				  p.Resistance);
			zall_add.series(tmp);
			break;
		    case KEY.CLK:
		    case KEY.SIN:
		    case KEY.FLAT:
			known = false;
			break;
		    default:
			p.ferr = 1;
			known = false;
			break;
		    }
		    if (known) {
			zall *= zall_add;
			if (HasPcb == 0) {
			    zlsi *= zall_add;
			} else {
			    zpcb *= zall_add;
			    flg = 1;
			}
		    }
		}
		p = p.next;
	    } while (p != null);
	}
	// HasPcb is reported only when at least one element was added to zpcb.
	if (flg == 0) HasPcb = 0;
	tmp = new Complex();
	tmp.SetUnity();
	// Impedance looking into the PCB part; the next lines split the full impedance by Element11 +
	// Element12/imppcb of the zlsi part, and take the PCB current as 1/(Element21·imppcb +
	// Element22) of zlsi.
	Complex imppcb = zpcb.Element12 / zpcb.Element22;
	this.impall = zall.Element12 / zall.Element22;
	this.curall = tmp / zall.Element22;
	Complex zx = zlsi.Element12 / imppcb;
	Complex m = zlsi.Element11 + zx;
	Complex zfin = this.impall / m;
	this.PcbImpedance = zfin;
	Complex a = zlsi.Element21 * imppcb + zlsi.Element22;
	this.PcbCurrent = tmp / a;
        return this.impall.Magnitude();
    }
    /// <summary>
    /// Fills the clock's spectrum tables from every valid source in the list, starting from a
    /// freshly initialized clock.
    /// </summary>
    public void calc_noise()
    {
	int j;
	double f;
	double i;
	clk.Initialize();
	NET p = net;
	if (p != null) {
	    do {
		if (p.ferr==0)
		switch (p.key) {
		case KEY.CLK:
		    for (j=0; j<Clock.fmax; j++) {
 			f = clk.frequency(j, p.Frequency);
			i = clk.current(j, p.Current);
			// C# evaluates arguments left to right, so calculate(f) runs before PcbCurrent is read
			// and the current belongs to the same frequency.
			clk.Accumulate(f,
				calculate(f) * i,
				PcbCurrent.Magnitude() * i
				);
		    } 
		    break;
		case KEY.SIN:
		    f = p.Frequency;
		    clk.Accumulate(f, calculate(f) * p.Current, PcbCurrent.Magnitude() * p.Current);
		    break;
		case KEY.FLAT:
		    for (j=0; j<Clock.tblsize; j++) {
			// A flat source adds its current times the impedance at every table frequency
			// directly, without going through Accumulate.
			clk.VoltageTable[j] += calculate(clk.FrequencyTable[j]) * p.Current;
		    }
		    break;
		default:
		    break;
		}
		p = p.next;
	    } while (p != null);
	}
    }
    /// <summary>
    /// Sums each source's sine component at time t into volt, PcbVoltage and PcbAmplitude, which
    /// are reset first. Within each expression, calculate runs before impall, PcbImpedance and
    /// PcbCurrent are read, so the phases match that frequency.
    /// </summary>
    public double calc_voltage(double t)
    {
	NET p;
	double f;
	int j;
	double i;
	PcbAmplitude = 0;
	PcbVoltage = 0;
	volt = 0;
	p = net;
	if (p != null) {
	    do {
		if (p.ferr==0)
		switch (p.key) {
		case KEY.CLK:
		    for (j=0; j<Clock.fmax; j++) {
			f = clk.frequency(j, p.Frequency);
			i = clk.current(j, p.Current);
			volt -= calculate(f) * i * Math.Sin(impall.Phase() + Unit.TwoPi * f * t);
			PcbVoltage -= PcbImpedance.Magnitude() * i * Math.Sin(PcbImpedance.Phase() + Unit.TwoPi * f * t);
			PcbAmplitude -= PcbCurrent.Magnitude() * i * Math.Sin(PcbCurrent.Phase() + Unit.TwoPi * f * t);
		    } 
		    break;
		case KEY.SIN:
		    f = p.Frequency;
		    volt -= calculate(f) * p.Current * Math.Sin(impall.Phase() + p.Frequency * Unit.TwoPi * t);
		    PcbVoltage -= PcbImpedance.Magnitude() * p.Current * Math.Sin(PcbImpedance.Phase() + p.Frequency * Unit.TwoPi * t);
		    PcbAmplitude -= PcbCurrent.Magnitude() * p.Current * Math.Sin(PcbCurrent.Phase() + p.Frequency * Unit.TwoPi * t);
		    break;
		case KEY.FLAT:
		    // Sweeps f from 1e5 by a factor of 1.1 while below 1e10, which gives 121 frequencies
		    // (k = 0..120).
		    for (f = 1e+5; f < 1.0e+10; f *= 1.1) {
			volt -= calculate(f) * p.Current * Math.Sin(impall.Phase() + Unit.TwoPi * f * t);
			PcbVoltage -= PcbImpedance.Magnitude() * p.Current * Math.Sin(PcbImpedance.Phase() + Unit.TwoPi * f * t);
			PcbAmplitude -= PcbCurrent.Magnitude() * p.Current * Math.Sin(PcbCurrent.Phase() + Unit.TwoPi * f * t);
		    }
		    break;
		default:
		    break;
		}
		p = p.next;
	    } while (p != null);
	}
	return volt;
    }
    /// <summary>
    /// An index at or past the table size returns 0 instead of reading the table.
    /// </summary>
    public double frequency(int n)
    {
	if (n >= Clock.tblsize) return 0.0;
	return clk.FrequencyTable[n];
    }
    public double noise(int n)
    {
	double v;
	if (n >= Clock.tblsize) return 0.0;
	v = clk.VoltageTable[n];
	// For an in-range index, a non-positive value is replaced by 1e-99, so the result is always
	// positive.
	if (v <= 0) return 1e-99;
	return v;
    }
    public double current(int n)
    {
	double v;
	if (n >= Clock.tblsize) return 0.0;
	v = clk.itbl[n];
	if (v <= 0) return 1e-99;
	return v;
    }
    /// <summary>
    /// Parses one input line and returns 1 for a blank line, a comment starting with '*', or an
    /// accepted element. It returns 0 for an unknown keyword or for an element that has its error
    /// flag set; that element is still added to the list.
    /// </summary>
    public int read_line(string line)
    {
	string[] tokens;
	NET p;
	double w, h, t;

	if (line == "") return 1;
	if (line[0] == '*') return 1;
	// Lowering the whole line makes the keywords case-insensitive, and the value tokens reach
	// Unit.ParseValue in lowercase.
	line = line.ToLower();
	tokens = line.Split(new char[] {' ', '\t', ',', '\r', '\n'});
	if (tokens.Length <= 0) return 1;
	if (tokens[0] =="us") {
	    // Each element is pushed on the head of the list, so the newest element is always net.
	    net = new NET(net);
	    net.key = KEY.US;
	    if (tokens.Length < 4) {
		net.ferr = 1;
	    } else {
		net.Width		= Unit.ParseValue(tokens[1]);
		net.Height		= Unit.ParseValue(tokens[2]);
		p			= net;
		p.leng		= Unit.ParseValue(tokens[3]);
		if (tokens.Length > 4) p.Resistance  = Unit.ParseValue(tokens[4]);
		p.Ustrip();
	    }
	} else if (tokens[0] =="pc") {
	    net = new NET(net);
	    net.key = KEY.PC;
	    if (tokens.Length < 2) {
		net.ferr = 1;
	    } else {
		p = net;
		p.Capacitance			= Unit.ParseValue(tokens[1]);
		if (tokens.Length > 2) {
		    t = Unit.ParseValue(tokens[2]);
		    // The multiplicity is truncated to an integer, so 2.7 becomes 2; without a second
		    // token it defaults to 1.
		    p.Multiplicity = (int)t;
		    if (tokens.Length > 3) {
			net.Inductance	= Unit.ParseValue(tokens[3]);
			if (tokens.Length > 4) {
			    net.Resistance	= Unit.ParseValue(tokens[4]);
			}
		    }
		} else {
		    p.Multiplicity = 1;
		}
		net.PassCap();
	    }
	} else if (tokens[0] =="l") {
	    net = new NET(net);
	    net.key = KEY.L;
	    if (tokens.Length < 2) {
		net.ferr = 1;
	    } else {
		h		= Unit.ParseValue(tokens[1]);
		p		= net;
		p.Inductance		= h;
		if (h <= 0)	p.ferr = 1;
	    }
	} else if (tokens[0] == "c") {
	    net = new NET(net);
	    net.key = KEY.C;
	    if (tokens.Length < 2) {
		net.ferr = 1;
	    } else {
		w		= Unit.ParseValue(tokens[1]);
		p		= net;
		p.Capacitance		= w;
		if (w <= 0)	p.ferr = 1;
	    }
	} else if(tokens[0] == "r") {
	    net = new NET(net);
	    net.key = KEY.R;
	    if (tokens.Length < 2) {
		net.ferr = 1;
	    } else {
		w		= Unit.ParseValue(tokens[1]);
		p		= net;
		p.Resistance		= w;
		if (w <= 0) p.ferr = 1;
	    }
	} else if(tokens[0] == "clk") {
	    net = new NET(net);
	    net.key = KEY.CLK;
	    if (tokens.Length < 3) {
		net.ferr = 1;
	    } else {
		net.Frequency	= Unit.ParseValue(tokens[1]);
		w		= Unit.ParseValue(tokens[2]);
		p		= net;
		p.Current	= w;
		if (p.Frequency <= 0.0 || w <= 0.0) p.ferr = 1;
	    }
	} else if (tokens[0] == "rp") {
	    net = new NET(net);
	    net.key = KEY.RP;
	    if (tokens.Length < 2) {
		net.ferr = 1;
	    } else {
		w		= Unit.ParseValue(tokens[1]);
		p		= net;
		p.Resistance		= w;
		if (w <= 0) p.ferr = 1;
	    }
	} else if(tokens[0] == "fb") {
	    net = new NET(net);
	    net.key = KEY.FB;
	    if (tokens.Length < 3) {
		net.ferr = 1;
	    } else {
		net.Resistance		= Unit.ParseValue(tokens[1]);
		p			= net;
		p.Frequency			= Unit.ParseValue(tokens[2]);
		p.FerriteB();
	    }
	} else if(tokens[0] == "sin") {
	    net = new NET(net);
	    net.key = KEY.SIN;
	    if (tokens.Length < 3) {
		net.ferr = 1;
	    } else {
		net.Frequency	= Unit.ParseValue(tokens[1]);
		w		= Unit.ParseValue(tokens[2]);
		p		= net;
		p.Current	= w;
		if (p.Frequency <= 0.0 || w <= 0.0) p.ferr = 1;
	    }
	}else if(tokens[0] == "flat") {
	    net = new NET(net);
	    net.key = KEY.FLAT;
	    if (tokens.Length < 2) {
		net.ferr = 1;
	    } else {
		w		= Unit.ParseValue(tokens[1]);
		p		= net;
		p.Current	= w;
		if (w <= 0.0) p.ferr = 1;
	    }
	} else {
	    return 0;
	}
	// Only elements that set ferr count as failures here; a missing token count sets it as well.
	return (net.ferr == 0) ? 1 : 0;
    }
    /// <summary>
    /// Writes the netlist in two passes over the list: sources first, then passive elements. num is
    /// shared by all device names so that names stay unique, and net_no is the current node. Series
    /// elements advance net_no and shunt elements tie the current node to ground 0. Because the
    /// list is newest-first, n0 sits at the most recently read element.
    /// </summary>
    public string out_net()
    {
	NET p;
	string s = "";
	int fn;
	int num = 0;
	int net_index;
	int net_no = 0;
	double ww;
	p = net;
	if (p != null) {
	    do {
		switch (p.key) {
		case KEY.CLK:
		    s += ("* CLK : f=" + Unit.FormatValue(p.Frequency) + " i=" + Unit.FormatValue(p.Current) + "\r\n");
		    if (p.ferr!=0) {
			s += ("*** ERROR ***\r\n");
			break;
		    }
		    for (int j=0; j<Clock.fmax; j++) {
			double w;
			double i;
			w = clk.frequency(j, p.Frequency);
			i = clk.current(j, p.Current);
			fn = num++;
			s += ("i" + fn + " n0"
			      + " 0 sin 0 " + Unit.FormatValue(i) + " " + Unit.FormatValue(w));
			// Only the first emitted source gets the ac=1 flag.
			if (num==1) s += " ac=1";
			s += ("\r\n");
		    }
		    break;
		case KEY.FLAT:
		    s += ("* FLAT : i=" + Unit.FormatValue(p.Current) + "\r\n");
		    s += ("* sorry, but a flat noise source could not be described in the spice netlist.\r\n");
		    break;
		case KEY.SIN:
		    s += ("* CLK : f=" + Unit.FormatValue(p.Frequency) + " i=" + Unit.FormatValue(p.Current) + "\r\n");
		    if (p.ferr!=0) {
			s += ("*** ERROR ***\r\n");
			break;
		    }
		    fn = num++;
		    s += ("i" + fn + " n0"
			  + " 0 sin 0 " + Unit.FormatValue(p.Current) + " " + Unit.FormatValue(p.Frequency));
		    if (num==1) s += " ac=1";
		    s += ("\r\n");
		    break;
		default:
		    break;
		}
		p = p.next;
	    } while (p != null);
	}
	p = net;
	if (p != null) {
	    do {
		switch (p.key) {
		case KEY.US:
		    s += ("* US : Z0=" + Unit.FormatValue(p.CharacteristicImpedance) + " TD=" + Unit.FormatValue(p.DelayTime) 
			  + " L=" + Unit.FormatValue(p.Inductance) + " C=" + Unit.FormatValue(p.Capacitance));
		    ww = p.Resistance;
		    if (ww > 0) s += " er=" + Unit.FormatValue(ww);
		    s += ("\r\n");
		    if (p.ferr!=0) {
			s += ("*** ERROR ***\r\n");
			break;
		    }
		    // Mirrors the five-section model in calculate: a shunt C/5 at the current node, then a
		    // series L/5 to the next node.
		    for (uint j=5; j>0; j--) {
			s += ("c" + num++ + " n" + net_no 
			      + " 0 " + Unit.FormatValue(p.Capacitance/5.0) + "\r\n");
			net_index = net_no++;
			s += ("l" + num++ + " n" + net_index 
			      + " n" + net_no + " " + Unit.FormatValue(p.Inductance/5.0) + "\r\n");
		    }
		    break;
		case KEY.PC:
		    s += ("* PC : C=" + Unit.FormatValue(p.Capacitance) + " L=" + Unit.FormatValue(p.Inductance) + " R=" + Unit.FormatValue(p.Resistance) + " n=" + p.Multiplicity + "\r\n");
		    if (p.ferr != 0) {
			s += ("*** ERROR ***\r\n");
			break;
		    }
		    // Node names built from num·1000 + net_no keep each PC branch's internal nodes a and b
		    // distinct; for example, num 3 at node n2 gives a3002 and b3002.
		    int via = (num * 1000) + net_no;
		    s += ("c" + num++ + " n" + net_no + " a" + via 
			  + " " + Unit.FormatValue(p.Multiplicity * p.Capacitance) + "\r\n");
		    s += ("r" + num++ + " a" + via + " b" + via
			  + " " + Unit.FormatValue(p.Resistance / p.Multiplicity) + "\r\n");
		    s += ("l" + num++ + " b" + via + " 0 "
			  + Unit.FormatValue(p.Inductance / p.Multiplicity) + "\r\n");
		    break;
		case KEY.L:
		    s += ("* L=" + Unit.FormatValue(p.Inductance) + "\r\n");
		    if (p.ferr!=0) {
			s += ("*** ERROR ***\r\n");
			break;
		    }
		    net_index = net_no++;
		    s += ("l" + num++ + " n" + net_index 
			  + " n" + net_no + " " + Unit.FormatValue(p.Inductance) + "\r\n");
		    break;
		case KEY.C:
		    s += ("* C=" + Unit.FormatValue(p.Capacitance) + "\r\n");
		    if (p.ferr != 0) {
			s += ("*** ERROR ***\r\n");
			break;
		    }
		    s += ("c" + num++ + " n" + net_no 
			  + " 0 " + Unit.FormatValue(p.Capacitance) + "\r\n");
		    break;
		case KEY.R:
		    s += ("* R=" + Unit.FormatValue(p.Resistance) + "\r\n");
		    if (p.ferr != 0) {
			s += ("*** ERROR ***\r\n");
			break;
		    }
		    net_index = net_no++;
		    s += ("r" + num++ + " n" + net_index 
			  + " n" + net_no + " " + Unit.FormatValue(p.Resistance) + "\r\n");
		    break;
		case KEY.RP:
		    s += ("* RP=" + Unit.FormatValue(p.Resistance) + "\r\n");
		    if (p.ferr != 0) {
			s += ("*** ERROR ***\r\n");
			break;
		    }
		    s += ("r" + num++ + " n" + net_no 
			  + " 0 " + Unit.FormatValue(p.Resistance) + "\r\n");
		    break;
		case KEY.FB:
		    s += ("* FB : R=" + Unit.FormatValue(p.Resistance) + " f=" + Unit.FormatValue(p.Frequency) + "\r\n");
		    if (p.ferr != 0) {
			s += ("*** ERROR ***\r\n");
			break;
		    }
		    fn = num++;
		    // R, L and C all connect n and n+1 in parallel, and the node then advances by one.
		    int fpno = net_no + 1;
		    s += ("r" + fn + " n" + net_no + " n" + fpno
			  + " " + Unit.FormatValue(p.Resistance) + "\r\n");
		    s += ("l" + num++ + " n" + net_no + " n" + fpno
			  + " " + Unit.FormatValue(p.Inductance) + "\r\n");
		    net_index = net_no;
		    net_no = fpno;
		    s += ("c" + num++ + " n" + net_index + " n" + net_no
			  + " " + Unit.FormatValue(p.Capacitance) + "\r\n");
		    break;
		default:
		    break;
		}
		p = p.next;
	    } while (p != null);
	}
// set tail
	s += ("vdd n" + net_no + " 0 0\r\n");
	s += (".tran 1n 1u\r\n");
	s += (".ac dec 100 300k 3g\r\n");
	s += (".end\r\n");

	return s;
    }
    /// <summary>
    /// Tries each preferred multiplier in every decade from 1e-5 down to about 1e-12, inserting
    /// four parallel copies of the trial capacitor between the zlsi and zpcb cascades from
    /// calculate(f). It returns the value that reaches a new lowest impedance while staying below
    /// 99% of the baseline, or 0 if none does; for example, E6[2] at esc 1e-6 tries 4.7e-6.
    /// </summary>
    public double estimate(double f)
    {
	int e_index;
	double mimp;
	double ll;
	double no;
	TwoPort net;
	double oimp;
	TwoPort b;
	Complex tmp;
	NET pc;

	pc = new NET(null);
	tmp = new Complex();
	net = new TwoPort();
	b = new TwoPort();
	// mimp starts at 1.0, so only impedances below one ohm can update the best value.
	mimp = 1.0;
	ll = 0.0;
	no = calculate(f);
	double w = Unit.TwoPi * f;
	double esc = 1e-5;
	do {
	    e_index = 0;
	    if (E6[0] > 0.0) {
		do {
		    net.SetIdentity();
		    net *= zlsi;
		    pc.Capacitance = E6[e_index] * esc;
		    pc.PassCap();
		    tmp.SeriesLcr(w,
			      pc.Inductance / 4.0,
			      pc.Capacitance * 4.0,
			      pc.Resistance / 4.0);
		    b.parallel(tmp);
		    net *= b;
		    net *= zpcb;
		    oimp = net.impedance();
		    if (oimp < mimp) {
			mimp = oimp;
			if (oimp < no * 0.99) ll = E6[e_index] * esc;
		    }
		    e_index++;
		} while (E6[e_index] > 0);
	    }
	    esc *= 0.1;
	} while (esc >= 1e-12);
	return ll;
    }
    /// <summary>
    /// Copies the element list through NET.Clone into a new object with a fresh clock; the result
    /// fields are not copied, and calculate refills them.
    /// </summary>
    public Impedance Clone()
    {
	Impedance a = new Impedance();
	a.Reset();
	NET net1 = this.net;
	if (net1!=null) a.net = net1.Clone();
	else a.net = null;
	return (a);
    }
}
