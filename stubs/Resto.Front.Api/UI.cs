// Stands in for the front's plugin SDK (written from the plugin's calls): the front's popups and
// dialogs, and the receipt printer handed to plugin callbacks.
using System.Collections.Generic;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        // The index of the chosen item, negative when the cashier cancels.
        int ShowChooserPopup(string title, IReadOnlyList<string> items);

        void ShowErrorPopup(string message, string title = null);

        void ShowOkPopup(string title, string message);

        bool ShowYesNoPopup(string title, string message, string yesText, string noText);

        // Null when the cashier cancels.
        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);

        IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isMultiline, int maxLength,
            bool capitalize, bool isPassword, bool isNumeric, bool enableBarcode);

        void ChangeProgressBarMessage(string message);
    }

    public interface IReceiptPrinter
    {
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnableBarcode { get; set; }

        public string TabTitleBarcode { get; set; }

        public bool EnablePhone { get; set; }

        public string TabTitlePhone { get; set; }
    }
}
