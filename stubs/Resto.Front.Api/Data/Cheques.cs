// Stands in for the front's plugin SDK (written from the plugin's calls): what a plugin adds to a
// printed cheque (markup elements).
using System.Xml.Linq;

namespace Resto.Front.Api.Data.Cheques
{
    public class BillCheque
    {
        public XElement AfterFooter { get; set; }
    }

    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }
}
