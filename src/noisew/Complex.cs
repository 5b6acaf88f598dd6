/*
 * Value-type complex number with real part r and imaginary part i, used to build and combine
 * impedances. The arithmetic lives in op_ methods, which the +, * and / operators call. The Set
 * and impedance methods overwrite the variable they are called on and also return a copy, so
 * calling them on a temporary copy changes nothing. SeriesLcr and ParallelLcr build inductor,
 * capacitor and resistor impedances and combine them with these operations.
 */
using System;


//虚数
struct Complex {
    double r;
    double i;

    public Complex SetUnity() {
        this.r = 1.0;
        this.i = 0.0;
        return this;
    }

    public Complex Set(double a, double b) {
        this.r = a;
        this.i = b;
        return this;
    }

    public double Magnitude() {
        return Math.Sqrt(r * r + i * i);
    }

    /// <summary>
    /// The result lies between -π/2 and 3π/2: r = -1, i = 1 gives π - atan(1) = 3π/4. A real part
    /// smaller than 1e-15 in size is treated as +1e-15, which pushes the angle towards ±π/2, or
    /// gives 0 when i is 0.
    /// </summary>
    public double Phase() {
        if (Math.Abs(r) < 1e-15) return Math.Atan(i / 1e-15);
        if (r < 0.0) return Unit.Pi - Math.Atan(-(i / r));
        return Math.Atan(i / r);
    }

    public Complex op_Addition(Complex b) {
        Complex a = this;
        a.r += b.r;
        a.i += b.i;
        return a;
    }
    public Complex op_AdditionAssignment(Complex a) {
        this.r += a.r;
        this.i += a.i;
        return this;
    }
    public Complex op_Subtraction(Complex b) {
        Complex a = this;
        a.r -= b.r;
        a.i -= b.i;
        return a;
    }
    public Complex op_SubtractionAssignment(Complex a) {
        this.r -= a.r;
        this.i -= a.i;
        return this;
    }
    public Complex op_Multiply(Complex b) {
        Complex ans = new Complex();

        ans.r = r * b.r - i * b.i;
        ans.i = i * b.r + r * b.i;
        return ans;
    }
    public Complex op_MultiplicationAssignment(Complex b) {
        // Keeps the old value so both new parts are computed from it; writing r first and then
        // reading it back would give a wrong i.
        Complex ans = this;

        this.r = ans.r * b.r - ans.i * b.i;
        this.i = ans.i * b.r + ans.r * b.i;
        return this;
    }
    /// <summary>
    /// Multiplies this by 1/c = conj(c)/|c|²: (1+0i)/(0+2i) gives d = 4, reciprocal (0, -0.5) and
    /// result (0, -0.5). A zero divisor makes the reciprocal, and so the result, 0 instead of
    /// infinite.
    /// </summary>
    public Complex op_Division(Complex c) {
        double cr, ci, d;
        double nr, ni, r, i;
        Complex ans = new Complex();

        cr = c.r;
        ci = c.i;

        //求め方は相当アレだが…（ ´Θ`）
        d = cr * cr + ci * ci;                  //c * c~ conjugate
        if (d != 0) {
            c.r = cr / d;
            c.i = -(c.i / d);                   // * 1/(c * c~)
        } else {
            c.i = c.r = 0.0;                    //たまに p = r = 0 で使いたい時がある
        }
        // The locals r and i hide the fields, so the fields are read through this.
        r = this.r;
        nr = c.r;
        i = this.i;
        ni = c.i;

        ans.r = r * nr - i * ni;
        ans.i = i * nr + r * ni;
        return ans;
    }

    /// <summary>
    /// Uses the same reciprocal method as op_Division but has no zero check, so a zero b gives 0/0
    /// parts, which are NaN.
    /// </summary>
    public Complex op_DivisionAssignment(Complex b) {
        double br, bi, d, rr, ri;
        Complex ans = this;

        Complex oa = b;
        bi = oa.i;
        br = oa.r;
        d = br * br + bi * bi;                  //a * a~ conjugate
        oa.r = br / d;
        bi = -(oa.i / d);
        oa.i = bi;                              // * 1/(a * a~)
        br = oa.r;
        rr = ans.r;
        ri = ans.i;

        this.r = rr * br - ri * bi;
        this.i = rr * bi + ri * br;
        return this;
    }

    public static Complex operator +(Complex a, Complex b) {
        return a.op_Addition(b);
    }
    public static Complex operator *(Complex a, Complex b) {
        return a.op_Multiply(b);
    }
    public static Complex operator /(Complex a, Complex b) {
        return a.op_Division(b);
    }

    public Complex SetReal(double value) {
        r = value;
        i = 0.0;
        return this;
    }

    public Complex SetInductor(double omega, double value) {
        r = 0.0;
        i = omega * value;
        return this;
    }

    public Complex SetCapacitor(double omega, double value) {
        r = 0.0;
        i = -1.0 / (omega * value);
        return this;
    }

    public Complex SeriesLcr(double omega, double l, double c, double r) {
        Complex l1 = new Complex();
        Complex l2 = new Complex();
        Complex l3 = new Complex();
        Complex l4 = new Complex();
        l1.r = 0.0;
        l1.i = omega * l;
        l2.r = 0.0;
        l2.i = -1.0 / (omega * c);
        l3.r = r;
        l3.i = 0.0;
        l4 = l1.op_Addition(l2);
        this = l4.op_Addition(l3);
        return this;
    }

    /// <summary>
    /// Adds the admittances 1/R, 1/(jωL) and 1/(-j/(ωC)) and inverts the total. An R of 0 gives an
    /// admittance of 0 through the zero rule in op_Division, so that branch drops out.
    /// </summary>
    public Complex ParallelLcr(double omega, double l, double c, double r) {
        Complex l1 = new Complex();
        Complex l2 = new Complex();
        Complex l3 = new Complex();
        Complex l4 = new Complex();
        Complex l5 = new Complex();
        Complex l6 = new Complex();
        l3.r = r;
        l3.i = 0.0;
        l1.r = 0.0;
        l1.i = omega * l;
        l2.r = 0.0;
        l2.i = -1.0 / (omega * c);
        l6.r = 1.0;
        l6.i = 0.0;
        l4 = l6.op_Division(l2);
        l2 = l6.op_Division(l1);
        l5 = l6.op_Division(l3);
        l1 = l5.op_Addition(l2);
        l3 = l1.op_Addition(l4);
        l4 = l6.op_Division(l3);
        this = l4;
        return this;
    }
}
