/*
 * Undefined is -1, so default(PridaVexUrlType), which is zero, is Production.
 */
#nullable enable


namespace RalroNex.Models.Enums
{
    public enum PridaVexUrlType
    {
        Undefined = -1,
        Production = 0,

        PreProd = 1,

        Development = 2
    }
}
