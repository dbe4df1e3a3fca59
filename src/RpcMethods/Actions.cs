/*
 * The change a dish or deposit line of a reservation carries. The member names are the "action"
 * values on the wire.
 */
namespace PluginInstance.RpcMethods
{
    public enum Actions
    {
        Add,
        Update,
        Delete
    }
}
