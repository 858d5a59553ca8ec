// Namespaces that files import without using anything from them.
namespace IntelOverclockingSDK.Common.Extensions
{
}

namespace IntelOverclockingSDK.HardwareAccessInterals.Platform
{
}

namespace XTU
{
}
