// Stand-in for the program's hidden string tables: the data behind them is withheld, so every
// look-up returns the placeholder "_" + n and nothing else.
namespace Resources2
{
    static class StringTable
    {
        public static string Text2(int n) { return "_" + n; }
    }
}

namespace AppStrings
{
    static class Resources2
    {
        public static string GetString(int n) { return "_" + n; }
        public static string byz(int n) { return "_" + n; }
    }
}

namespace Strings
{
    static class StringTable
    {
        public static string Get(int n) { return "_" + n; }
        public static string GetString(int n) { return "_" + n; }
        public static string byz(int n) { return "_" + n; }
    }
}
