// Stands in for the front's dialogs and popups (IViewManager): it prints what it shows and answers a
// dialog with the next queued answer ("answer" command). With no answer queued a dialog is cancelled:
// a chooser returns -1, an input dialog null, a yes/no question false.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace FrontHost
{
    internal sealed class ViewManager : IViewManager
    {
        private readonly Front _front;
        private readonly ConcurrentQueue<string> _answers = new ConcurrentQueue<string>();

        public ViewManager(Front front)
        {
            _front = front;
        }

        public IReadOnlyList<string> QueuedAnswers => _answers.ToList();

        public void QueueAnswer(string answer)
        {
            _answers.Enqueue(answer);
        }

        public void ClearAnswers()
        {
            while (_answers.TryDequeue(out _))
            {
            }
        }

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            Show("chooser \"" + title + "\": " + string.Join("  ", items.Select((item, index) => index + ") " + item)));
            var answer = Next();
            if (answer == null)
            {
                return -1;
            }

            if (int.TryParse(answer, out var index) && index >= 0 && index < items.Count)
            {
                return Chosen(index, items);
            }

            var found = items.ToList().FindIndex(i => string.Equals(i, answer, StringComparison.OrdinalIgnoreCase));
            if (found < 0)
            {
                found = items.ToList().FindIndex(i => i.StartsWith(answer, StringComparison.OrdinalIgnoreCase));
            }

            if (found < 0)
            {
                Show("no item matches \"" + answer + "\": cancelled");
                return -1;
            }

            return Chosen(found, items);
        }

        public void ShowErrorPopup(string message, string title = null)
        {
            Show("error popup" + (title != null ? " \"" + title + "\"" : string.Empty) + ": " + message);
        }

        public void ShowOkPopup(string title, string message)
        {
            Show("popup \"" + title + "\": " + message);
        }

        public bool ShowYesNoPopup(string title, string message, string yesText, string noText)
        {
            Show("question \"" + title + "\": " + message + " [" + yesText + " / " + noText + "]");
            var answer = Next();
            var yes = answer != null && (answer.Equals("yes", StringComparison.OrdinalIgnoreCase) || answer.Equals("y", StringComparison.OrdinalIgnoreCase)
                || answer.Equals("true", StringComparison.OrdinalIgnoreCase) || answer.Equals(yesText, StringComparison.OrdinalIgnoreCase));
            Show("answered: " + (yes ? yesText : noText));
            return yes;
        }

        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings)
        {
            var tabs = new List<string>();
            if (settings?.EnablePhone == true)
            {
                tabs.Add("phone (" + settings.TabTitlePhone + ")");
            }

            if (settings?.EnableBarcode == true)
            {
                tabs.Add("barcode (" + settings.TabTitleBarcode + ")");
            }

            Show("input \"" + title + "\": " + hint + (tabs.Count > 0 ? "; tabs: " + string.Join(", ", tabs) : string.Empty)
                + "; card slide accepted");
            return Result(Next(), false);
        }

        public IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isMultiline, int maxLength, bool capitalize,
            bool isPassword, bool isNumeric, bool enableBarcode)
        {
            Show("keyboard \"" + title + "\"" + (enableBarcode ? " (barcode accepted)" : string.Empty)
                + (string.IsNullOrEmpty(initialText) ? string.Empty : ": " + initialText));
            return Result(Next(), true);
        }

        public void ChangeProgressBarMessage(string message)
        {
            Show("progress bar: " + message);
        }

        private IInputDialogResult Result(string answer, bool keyboard)
        {
            if (answer == null)
            {
                return null;
            }

            var colon = answer.IndexOf(':');
            var kind = colon > 0 ? answer.Substring(0, colon).ToLowerInvariant() : null;
            var value = colon > 0 ? answer.Substring(colon + 1) : answer;
            switch (kind)
            {
                case "phone" when !keyboard:
                    return new PhoneInputDialogResult(value);
                case "card" when !keyboard:
                    return new CardInputDialogResult(value);
                case "barcode":
                    return new BarcodeInputDialogResult(value);
                case "text":
                    return new StringInputDialogResult(value);
                default:
                    return new StringInputDialogResult(answer);
            }
        }

        private int Chosen(int index, IReadOnlyList<string> items)
        {
            Show("chosen: " + index + ") " + items[index]);
            return index;
        }

        private string Next()
        {
            if (_answers.TryDequeue(out var answer))
            {
                Show("answer: " + answer);
                return answer;
            }

            Show("no answer queued: cancelled");
            return null;
        }

        private void Show(string text)
        {
            _front.Print("[dialog] " + text);
        }
    }
}
