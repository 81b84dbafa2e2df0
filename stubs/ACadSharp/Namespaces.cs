// Replaces the outside DWG/DXF library (ACadSharp / CSUtilities), which no registry here serves.
// IO imports these namespaces but calls nothing in them; each needs one type to exist.
namespace ACadSharp.Attributes { internal static class NamespaceMarker { } }
namespace ACadSharp.Exceptions { internal static class NamespaceMarker { } }
namespace CSUtilities.Text { internal static class NamespaceMarker { } }
namespace ACadSharp.Objects.TableContentColumns { internal static class NamespaceMarker { } }
