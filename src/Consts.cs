/*
 * Holds one internal constant string naming the sender.
 */
namespace PluginInstance
{
    class Consts
    {
        internal const string Sender = "PelveTo";
    }
}
