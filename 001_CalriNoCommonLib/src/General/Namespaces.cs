// Namespaces the other parts import whose own types live elsewhere. A namespace reaches another
// assembly only through a type, hence one empty type in each.
namespace CalriNo.CommonLib.Pendant
{
    internal static class NamespaceAnchor { }
}

namespace CalriNo.CommonLib.War
{
    internal static class NamespaceAnchor { }
}
