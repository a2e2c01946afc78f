// Stand-in for the hidden header strings of the licence client. The real strings are not restored
// here: Header(n) returns a name that carries its id.
namespace Cylanex.Core;

internal static class CylanexText
{
    public static string Header(int id) => "Header" + id;
}
