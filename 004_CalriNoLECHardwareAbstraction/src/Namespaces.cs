// Namespaces imported by files of this part whose own types live elsewhere. A namespace exists
// only through a type, hence one empty type in each.
namespace CalriNo.LECHardwareAbstraction.Interface
{
    internal static class NamespaceAnchor { }
}
