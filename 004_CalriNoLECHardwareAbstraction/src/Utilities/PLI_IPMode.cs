/*
 * ILLEGAL is -1, so the implicit values are STATIC 0, AUTO 1 and LAST 2.
 */
namespace CalriNo.LECHardwareAbstraction.Utilities
{
    //---------------------------------------------------------------
    public enum PLI_IPMode : int
    {
        ILLEGAL = -1,
        STATIC,
        AUTO,
        LAST
    }
}
