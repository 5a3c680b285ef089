// Namespaces that CustomerAhuPluginApplication imports; none of their types is used.
namespace BrataTo.Common
{
}

namespace BelviLix.Plugins.Air.CalculationParameters
{
}
