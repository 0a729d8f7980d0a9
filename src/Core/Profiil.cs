/*
 * Names the two profile strings and tests whether a string is one of them.
 */
namespace Jaldarel.Core
{
    public static class Profiil
    {
        public const string Kerge = "kerge";
        public const string Taeis = "taeis";

        public static bool OnKehtiv(string p)
        {
            return p == Kerge || p == Taeis;
        }
    }
}
