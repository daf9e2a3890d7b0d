// Stand-in for the parts of the OpenNETCF Smart Device Framework (Windows CE library) that the
// code imports but whose types it does not use. Each namespace only has to exist; the anchor types
// are internal, so nothing here can clash with a name from another namespace.
namespace OpenNETCF.WindowsCE
{
    internal static class NamespaceAnchor
    {
    }
}

namespace OpenNETCF.Drawing
{
    internal static class NamespaceAnchor
    {
    }
}

namespace OpenNETCF.Security.Cryptography
{
    internal static class NamespaceAnchor
    {
    }
}
