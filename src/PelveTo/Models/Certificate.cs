/*
 * Holds a certificate's identifier and its whole-number nominal value, both settable after
 * construction.
 */
namespace PluginInstance.PelveTo.Models
{
    public class Certificate
    {
        public Certificate(string id, int nominal)
        {
            Id = id;
            Nominal = nominal;
        }

        public string Id { get; set; }
        public int Nominal { get; set; }
    }
}
