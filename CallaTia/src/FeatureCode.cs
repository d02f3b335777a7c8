namespace CallaTia {
    /// <summary>
    /// 0000 0000 0000 0000 xxxx yyyy
    /// x-Bits: Featurecode, max. 32/FeatureCode Baustein (Zusatzmodul) aktiv oder verwendet verlängerte Feature Code Bereich im SDK --&gt; 2^12 = 4096 mögliche Bausteine
    /// y-Bits: Pakettypen
    /// </summary>
    public enum FeatureCode : int {
        /// <summary>
        /// The valid codes are 1 to 0xFFBF. Mask 0xFFFF keeps only the low 16 bits, as in
        /// LizenzTyp.
        /// </summary>
        MinFeatureCode = 1, //Am Dongle ist 0 ungültig
        MaxFeatureCode = 65471, //Maximaler Wert ist 0xFFBF
        //Bit-Schema um die Packete-Rechnungen
        Mask = 0xFFFF, //Maske für den Featurecode

        MaxGrowing = 5
    }
}
