// Stand-in for the hidden strings of the start-up and restore-all code. The real strings are not
// restored here: each member returns its own name.
namespace Strings;

internal static class HookLogStrings
{
    public static string df() => nameof(df);
    public static string G() => nameof(G);
    public static string dG() => nameof(dG);
    public static string dg() => nameof(dg);
    public static string dH() => nameof(dH);
    public static string dh() => nameof(dh);
    public static string aW() => nameof(aW);
    public static string dI() => nameof(dI);
    public static string di() => nameof(di);
    public static string dj() => nameof(dj);
    public static string dJ() => nameof(dJ);
    public static string dK() => nameof(dK);
    public static string H() => nameof(H);
    public static string J() => nameof(J);
    public static string i() => nameof(i);
}
