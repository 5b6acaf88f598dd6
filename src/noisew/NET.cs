/*
 * Circuit element record kept in a singly linked list through next; the constructor takes the
 * current head, so each new node goes on the front. PassCap, Ustrip and FerriteB each work out
 * inductance, capacitance and related values from inputs already stored, and set ferr to 1 when
 * those inputs are out of range. Clone copies a node and every node after it.
 */
using System;

class NET {
    public KEY key;                     //構造体は遅いので
    public double Width;
    public double Height;
    public double leng;                 //伝送線路は距離(ワード線路はW, h, l, c)
    public double Inductance;
    public double Capacitance;
    public double Resistance;
    public double Frequency;
    public double Current;
    public double DelayTime;            //delay覚えとく
    public double CharacteristicImpedance; //特性インピーダンス
    public int Multiplicity;
    public int ferr;
    public NET next;

    public NET(NET now) {
        key = 0;
        CharacteristicImpedance = 0.0;
        DelayTime = 0.0;
        Current = 0.0;
        Frequency = 0.0;
        Resistance = 0.0;
        Capacitance = 0.0;
        Inductance = 0.0;
        leng = 0.0;
        Height = 0.0;
        Width = 0.0;
        Multiplicity = 1;
        ferr = 0;
        next = now;
    }

    //c から l, rを得る
    public void PassCap() {
        // Fills in inductance or resistance only when it is zero; values already set are kept. For
        // C = 1e-6, ln C ≈ -13.82, which gives about 0.459e-9 for inductance and exp(-4.62) ≈
        // 0.0098 for resistance.
        if (Capacitance > 0.0 && Inductance >= 0.0 && Resistance >= 0.0 && Multiplicity > 0) {
            double log = Math.Log(Capacitance);
            if (Inductance == 0.0) Inductance = (log * 0.003 + 0.5) * 1.0E-9;
            if (Resistance == 0.0) Resistance = Math.Exp(log * 0.018 * log + log * 0.12 - 6.4);
        } else {
            ferr = 1;
        }
    }
    public void Ustrip() {
        double wd = Width;
        if (wd > 0.0) {
            double ht = Height;
            if (ht > 0.0 && leng > 0.0) {
                // Resistance is read here as the permittivity input, with 0 replaced by 4.5, and
                // it keeps that value afterwards; the re-read below picks up the default.
                double er = Resistance;
                if (er >= 0.0) {
                    if (er <= 0.0) Resistance = 4.5;
                    double e0;
                    if (wd < ht) {
                        double r9 = 1.0 / Math.Sqrt(ht * 12.0 / wd + 1.0);
                        double t = 1.0 - Width / Height;
                        er = this.Resistance;
                        e0 = (t * 0.04 * t + r9) * ((er - 1.0) * 0.5) + (er + 1.0) * 0.5;
                    } else {
                        double fg1 = (Resistance - 1.0) * 0.5;
                        double z1 = fg1 / Math.Sqrt(ht * 12.0 / wd + 1.0);
                        e0 = (Resistance + 1.0) * 0.5 + z1;
                    }
                    if (wd < ht) {
                        CharacteristicImpedance = Math.Log(wd * 0.25 / ht + ht * 8.0 / wd) * (60.0 / Math.Sqrt(e0));
                    } else {
                        double fg4 = Unit.Pi * 120.0 / Math.Sqrt(e0);
                        double f3 = Math.Log(Width / Height + 1.444) * 0.667;
                        CharacteristicImpedance = fg4 / (Width / Height + 1.393 + f3);
                    }
                    // Delay is sqrt(e0)/c times leng, so leng in metres gives a delay in seconds;
                    // inductance is impedance times delay, and capacitance is delay divided by
                    // impedance.
                    double a1 = Math.Sqrt(e0) / Unit.SpeedOfLight;
                    double a0 = CharacteristicImpedance;
                    double lh = leng;
                    DelayTime = a1 * lh;
                    Inductance = a0 * a1 * lh;
                    Capacitance = a1 / a0 * lh;
                    return;
                }
            }
        }
        ferr = 1;
    }

    public void FerriteB() {
        if (Frequency > 0.0 && Resistance > 0.0) {
            // With ω = 2πf, ωL and 1/(ωC) both equal 2R, so L·C = 1/ω² and the pair resonates at
            // Frequency.
            double fg2 = Frequency * Unit.TwoPi;
            double f1 = Resistance * 2.0;
            Inductance = f1 / fg2;
            Capacitance = 1.0 / (f1 * fg2);
        } else {
            ferr = 1;
        }
    }

    //デバイスのコピーが要る場合
    public NET Clone() {
        NET next;

        // The copy's next stays null until the rest of the chain is cloned recursively, one call
        // for each following node.
        NET dup = new NET(null);
        dup.key = key;
        dup.Width = Width;
        dup.Height = Height;
        dup.leng = leng;
        dup.Inductance = Inductance;
        dup.Capacitance = Capacitance;
        dup.Resistance = Resistance;
        dup.Frequency = Frequency;
        dup.Current = Current;
        dup.DelayTime = DelayTime;
        dup.CharacteristicImpedance = CharacteristicImpedance;
        dup.Multiplicity = Multiplicity;
        dup.ferr = ferr;
        next = this.next;
        if (next != null) dup.next = next.Clone();
        return dup;
    }
}
