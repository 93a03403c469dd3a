// Namespaces the program only names in a `using`: one placeholder type each so the imports resolve.
namespace PRIVIVANVehicle.Data { internal static class NamespacePlaceholder { } }
namespace PRIVIVANTool { internal static class NamespacePlaceholder { } }
namespace PRIVIVANTool.Utilities { internal static class NamespacePlaceholder { } }
namespace PRIVIVANTool.DataTypes { internal static class NamespacePlaceholder { } }
namespace PRIVIVANToolAPI { internal static class NamespacePlaceholder { } }
namespace PRIVIVANData { internal static class NamespacePlaceholder { } }
namespace PRIVIVANData.BaseObjects { internal static class NamespacePlaceholder { } }
namespace PRIVIVANData.BaseObjects.ECU { internal static class NamespacePlaceholder { } }
namespace PRIVIVANData.BaseObjects.Vehicle { internal static class NamespacePlaceholder { } }
namespace PRIVIVANDevice { internal static class NamespacePlaceholder { } }
namespace PRIVIVANDataLayer { internal static class NamespacePlaceholder { } }
namespace Solution { internal static class NamespacePlaceholder { } }
