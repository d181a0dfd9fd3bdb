namespace SoldeVex.PriveBex.Business.PY
{
    /// <summary>
    /// Valuations of a wage type (PHRPYCU0300.Valuation, compared by name): D direct amount,
    /// I1 tariff constant (PHRPYCU0303), I2 pay scale (PHRPYCU0304), I3 other indirect valuation.
    /// </summary>
    public enum TarifContantKey
    {
        D,
        I1,
        I2,
        I3
    }
}
