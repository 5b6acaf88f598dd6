//素子の種類
enum KEY {
    /// <summary>
    /// Ten kinds of element; with no values given, US is 0 and FLAT is 9.
    /// </summary>
    US,
    PC,
    L,
    C,
    R,
    RP,
    FB,
    CLK,
    SIN,
    FLAT
}
