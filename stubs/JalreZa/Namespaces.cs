// Stands in for the JalreZa framework: namespaces that JalreZa.Library names in using directives
// only. A namespace with no type is not in the assembly, so each holds a marker type.
namespace JalreZa.App
{
    internal static class NamespaceMarker
    {
    }
}

namespace JalreZa.Business.FieldManager.PropertyMetadata
{
    internal static class NamespaceMarker
    {
    }
}
