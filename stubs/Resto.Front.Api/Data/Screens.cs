// Stands in for the front's plugin SDK (written from the plugin's calls): the screens the front shows.
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderEditScreen : IScreen
    {
        IOrder Order { get; }
    }

    public interface IOrderPayScreen : IScreen
    {
        IOrder Order { get; }
    }
}
