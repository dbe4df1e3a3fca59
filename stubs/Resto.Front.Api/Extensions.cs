// Stands in for the front's plugin SDK (written from the plugin's calls). The plugin imports
// Resto.Front.Api.Extensions, but every operation it calls is an IOperationService member, so the
// namespace holds no methods.
namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
    }
}
