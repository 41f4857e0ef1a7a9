// Stand-in for Silverlight namespaces the app imports without using a type of them (Ink, Documents, Shapes, Resources, Media.Animation).
namespace System.Windows.Ink
{
    internal static class NamespaceMarker
    {
    }
}

namespace System.Windows.Documents
{
    internal static class NamespaceMarker
    {
    }
}

namespace System.Windows.Shapes
{
    internal static class NamespaceMarker
    {
    }
}

namespace System.Windows.Resources
{
    internal static class NamespaceMarker
    {
    }
}

namespace System.Windows.Media.Animation
{
    internal static class NamespaceMarker
    {
    }
}
