/*
 * Selects byte rates (base 1024) or bit rates (×8, base 1000) in Units.RateParts.
 */
namespace WelbeZo.Core
{
    public enum UnitMode
    {
        Bytes,
        Bits,
    }
}
