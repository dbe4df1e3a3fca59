// Stands in for the front's plugin SDK (written from the plugin's calls): what the input dialogs return.
namespace Resto.Front.Api.Data.View
{
    public interface IInputDialogResult
    {
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public CardInputDialogResult(string track2)
        {
            Track2 = track2;
        }

        public string Track2 { get; }
    }

    public class PhoneInputDialogResult : IInputDialogResult
    {
        public PhoneInputDialogResult(string phoneNumber)
        {
            PhoneNumber = phoneNumber;
        }

        public string PhoneNumber { get; }
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public StringInputDialogResult(string result)
        {
            Result = result;
        }

        public string Result { get; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public BarcodeInputDialogResult(string barcode)
        {
            Barcode = barcode;
        }

        public string Barcode { get; }
    }
}
