//線形２ポートの伝達行列
struct TwoPort {
    /// <summary>
    /// The four entries form a cascade matrix: series(z) gives [[1, z], [0, 1]] and parallel(z)
    /// gives [[1, 0], [1/z, 1]], so a chain of elements is the product of their matrices in order.
    /// </summary>
    public Complex Element11;
    public Complex Element12;
    public Complex Element21;
    public Complex Element22;

    public TwoPort SetIdentity() {
        // Element11 is a field, so Set changes it in place rather than changing a copy.
        Element11.Set(1.0, 0.0);
        Element12.Set(0.0, 0.0);
        Element21.Set(0.0, 0.0);
        Element22.Set(1.0, 0.0);
        return this;
    }

    public TwoPort Set(Complex y11, Complex y12, Complex y21, Complex y22) {
        Element11 = y11;
        Element12 = y12;
        Element21 = y21;
        Element22 = y22;
        return this;
    }

    /// <summary>
    /// ans starts as a copy of this, so this is left unchanged and only the copy holds the sum.
    /// </summary>
    public TwoPort op_Addition(TwoPort b) {
        TwoPort ans = this;
        ans.Element11.op_AdditionAssignment(b.Element11);
        ans.Element12.op_AdditionAssignment(b.Element12);
        ans.Element21.op_AdditionAssignment(b.Element21);
        ans.Element22.op_AdditionAssignment(b.Element22);
        return ans;
    }
    public TwoPort op_AdditionAssignment(TwoPort b) {
        Element11.op_AdditionAssignment(b.Element11);
        Element12.op_AdditionAssignment(b.Element12);
        Element21.op_AdditionAssignment(b.Element21);
        Element22.op_AdditionAssignment(b.Element22);
        return this;
    }
    public TwoPort op_Subtraction(TwoPort b) {
        TwoPort ans = this;
        ans.Element11.op_SubtractionAssignment(b.Element11);
        ans.Element12.op_SubtractionAssignment(b.Element12);
        ans.Element21.op_SubtractionAssignment(b.Element21);
        ans.Element22.op_SubtractionAssignment(b.Element22);
        return ans;
    }
    public TwoPort op_SubtractionAssignment(TwoPort b) {
        Element11.op_SubtractionAssignment(b.Element11);
        Element12.op_SubtractionAssignment(b.Element12);
        Element21.op_SubtractionAssignment(b.Element21);
        Element22.op_SubtractionAssignment(b.Element22);
        return this;
    }
    /// <summary>
    /// Ordinary 2×2 product this·b; it is not commutative, so a * b and b * a describe the two
    /// elements in opposite order along the chain.
    /// </summary>
    public TwoPort op_Multiply(TwoPort b) {
        Complex t00i1, t00, t01i1, t01,
            t10i1, t10, t11i1, t11;
        TwoPort ans = new TwoPort();

        //掛け算して
        t00i1 = this.Element12.op_Multiply(b.Element21);
        t00 = this.Element11.op_Multiply(b.Element11);
        ans.Element11 = t00.op_Addition(t00i1);
        t01i1 = this.Element12.op_Multiply(b.Element22);
        t01 = this.Element11.op_Multiply(b.Element12);
        ans.Element12 = t01.op_Addition(t01i1);
        t10i1 = this.Element22.op_Multiply(b.Element21);
        t10 = this.Element21.op_Multiply(b.Element11);
        ans.Element21 = t10.op_Addition(t10i1);
        t11i1 = this.Element22.op_Multiply(b.Element22);
        t11 = this.Element21.op_Multiply(b.Element12);
        ans.Element22 = t11.op_Addition(t11i1);
        return ans;
    }
    public TwoPort op_MultiplicationAssignment(TwoPort b) {
        Complex t00i1, t00, t01i1, t01,
            t10i1, t10, t11i1, t11;
        // Keeps the old entries so each product below reads them and not entries already
        // overwritten.
        TwoPort ans = this;

        //掛け算して
        t00i1 = ans.Element12.op_Multiply(b.Element21);
        t00 = ans.Element11.op_Multiply(b.Element11);
        Element11 = t00.op_Addition(t00i1);
        t01i1 = ans.Element12.op_Multiply(b.Element22);
        t01 = ans.Element11.op_Multiply(b.Element12);
        Element12 = t01.op_Addition(t01i1);
        t10i1 = ans.Element22.op_Multiply(b.Element21);
        t10 = ans.Element21.op_Multiply(b.Element11);
        Element21 = t10.op_Addition(t10i1);
        t11i1 = ans.Element22.op_Multiply(b.Element22);
        t11 = ans.Element21.op_Multiply(b.Element12);
        Element22 = t11.op_Addition(t11i1);
        return this;
    }

    public static TwoPort operator *(TwoPort a, TwoPort b) {
        return a.op_Multiply(b);
    }

    /// <summary>
    /// Overwrites all four entries, so whatever the matrix held before is lost; parallel does the
    /// same.
    /// </summary>
    public TwoPort series(Complex z) {
        Element11.Set(1.0, 0.0);
        Element12 = z;
        Element21.Set(0.0, 0.0);
        Element22.Set(1.0, 0.0);
        return this;
    }

    public TwoPort parallel(Complex z) {
        Element11.Set(1.0, 0.0);
        Element12.Set(0.0, 0.0);
        Element21.Set(1.0, 0.0);
        // Turns the 1 into 1/z in place; a zero z gives NaN entries, because op_DivisionAssignment
        // has no zero check.
        Element21.op_DivisionAssignment(z);
        Element22.Set(1.0, 0.0);
        return this;
    }

    /// <summary>
    /// Returns |Element12/Element22|, which in the cascade reading is V1/I1 with port 2 shorted; a
    /// zero Element22 gives 0 through the zero rule in op_Division.
    /// </summary>
    public double impedance() {
        Complex get = Element12.op_Division(Element22);
        return get.Magnitude();
    }

    public double phase() {
        Complex get = Element12.op_Division(Element22);
        return get.Phase();
    }

    /// <summary>
    /// Returns the reciprocal of the magnitude of Element22, or 0 when that magnitude is 0, instead
    /// of infinity.
    /// </summary>
    public double transfer() {
        double get = Element22.Magnitude();
        if (get == 0.0) return 0.0;
        return 1.0 / get;
    }

    /// <summary>
    /// The phase of 1/Element22 is minus the phase of Element22.
    /// </summary>
    public double trans_phase() {
        double get = Element22.Phase();
        if (get == 0.0) return 0.0;
        return -get;
    }
}
