using System.Globalization;
using System.Windows;
using Resto.Front.Api.UI;

namespace PluginInstance.PelveTo.Wpfs
{
    /// <summary>
    /// Asks the confirmation code of a bonus write-off. The caller reads ConfirmationCodeEntered and
    /// ConfirmationCode after the window has closed.
    /// </summary>
    public partial class CheckTransactionView : Window
    {
        /// <summary>
        /// True when a code was entered and confirmed; false when the window was closed without one.
        /// </summary>
        public bool ConfirmationCodeEntered { get; private set; }

        public long? ConfirmationCode { get; private set; }

        public CheckTransactionView(IViewManager viewManager)
        {
            InitializeComponent();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // The code is a number; anything else keeps the window open.
            if (!long.TryParse(CodeTextBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var code))
            {
                CodeTextBox.SelectAll();
                CodeTextBox.Focus();
                return;
            }

            ConfirmationCode = code;
            ConfirmationCodeEntered = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
