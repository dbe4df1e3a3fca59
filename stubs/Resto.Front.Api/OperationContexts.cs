// Stands in for the front's plugin SDK (written from the plugin's calls): the context the front hands
// with the move to the payment screen.
namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}
