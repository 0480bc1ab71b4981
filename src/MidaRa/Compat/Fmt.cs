/*
 * Holds one .NET GUID format specifier for shared use.
 */
namespace MidaRa.Compat
{
    internal static class Fmt
    {
        public const string Guid = "D";
    }
}
