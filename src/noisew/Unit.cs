/*
 * Converts between numbers and strings that carry a scale suffix such as p, k or meg, using two
 * matching static tables of suffixes and multipliers. It also holds the constants Pi, TwoPi and
 * SpeedOfLight used by other classes; all of these are set in the static constructor.
 */
using System;

//単位接頭辞の取り扱い 1.0 pF,mHなど
class Unit {
    private static String[] unit_str = new String[10];
    private static double[] unit_val = new double[10];

    public static double Pi;
    public static double TwoPi;
    public static double SpeedOfLight;

    public static double ParseValue(String str) {
        int i;
        String num = null;
        String unt = null;

        for (i = 0; i < str.Length; i++) {
            //数字以外の文字を発見したらそれを単位とする
            if (str[i] > '9') {
                num = str.Substring(0, i);
                unt = str.Substring(i);
                break;
            }
        }
        //ひとつも数字が無い場合は0を返す
        if (i == 0) return 0.0;
        //全部数字ならそのまま変換
        if (i == str.Length) {
            num = str;
            unt = "";
        }

        //数字を実数に変換
        double rslt = double.Parse(num);

        for (i = 0; i < unit_str.Length; i++) {
            //単位文字列を探す
            if (unt == unit_str[i]) break;
        }
        //単位が見つからなければ実数だけを返す
        if (i == unit_str.Length) return rslt;

        return unit_val[i] * rslt;
    }

    public static String FormatValue(double value) {
        double tmp;
        int i;
        int n;
        int digits;
        String rslt = null;

        n = 1;
        if (value < 0.0) {
            n = -1;
            value *= -1.0;
        }
        // Values below 1e-15, zero included, skip the suffixes and come back as a plain number.
        if (value < unit_val[0]) return "" + n * value;

        // Takes the smallest multiplier whose quotient is at most 999.99999 and keeps about three
        // significant digits: 4700 becomes 4.7 with two decimals, giving "4.7k". A value too large
        // for every multiplier leaves the result null.
        for (i = 0; i < unit_val.Length; i++) {
            tmp = value / unit_val[i];
            if (tmp > 999.99999) continue;
            if (tmp < 1.0) {
                digits = 3;
            } else if (tmp < 10.0) {
                digits = 2;
            } else if (tmp < 100.0) {
                digits = 1;
            } else {
                digits = 0;
            }
            rslt = "" + Math.Round(n * tmp, digits) + unit_str[i];
            break;
        }
        return rslt;
    }

    static Unit() {
        unit_str[0] = "f";
        unit_str[1] = "p";
        unit_str[2] = "n";
        unit_str[3] = "u";
        unit_str[4] = "m";
        unit_str[5] = "";
        unit_str[6] = "k";
        unit_str[7] = "meg";
        unit_str[8] = "g";
        unit_str[9] = "t";
        unit_val[0] = 1e-15;
        unit_val[1] = 1e-12;
        unit_val[2] = 1e-9;
        unit_val[3] = 1e-6;
        unit_val[4] = 1e-3;
        unit_val[5] = 1.0;
        unit_val[6] = 1e3;
        unit_val[7] = 1e6;
        unit_val[8] = 1e9;
        unit_val[9] = 1e12;

        Pi = 3.14159265358979323846;
        TwoPi = Pi * 2.0;
        SpeedOfLight = 299792458.0;
    }
}
