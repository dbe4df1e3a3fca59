/*
 * Declares an empty class; it has no members and does nothing.
 */
using Resto.Front.Api;

namespace PluginInstance.Methods.TableStatusChangedLogic
{
    class ReserveTableStatusChanged
    {
    }
}
