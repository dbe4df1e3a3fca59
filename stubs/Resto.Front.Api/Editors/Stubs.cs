// Stands in for the front's plugin SDK (written from the plugin's calls): what an edit session
// refers to, an existing entity or one the session is creating.
namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub
    {
    }

    public interface INewOrderStub : IOrderStub
    {
    }

    public interface IOrderCookingItemStub
    {
    }

    public interface IOrderProductItemStub : IOrderCookingItemStub
    {
    }

    public interface IPaymentItemStub
    {
    }
}
