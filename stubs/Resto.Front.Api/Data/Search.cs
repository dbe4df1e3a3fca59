// Stands in for the front's plugin SDK (written from the plugin's calls): how clients are searched.
namespace Resto.Front.Api.Data.Search
{
    public enum SearchType
    {
        Exact
    }

    public enum ClientFields
    {
        Phone
    }
}
