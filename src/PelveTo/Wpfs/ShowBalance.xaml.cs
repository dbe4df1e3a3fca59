using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using PluginInstance.PelveTo.Dto.GetGuest;
using PluginInstance.PelveTo.Extensions;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace PluginInstance.PelveTo.Wpfs
{
    /// <summary>
    /// Shows the guest's balance and asks how many bonuses to write off. The caller reads
    /// BonusesToWriteOff and WindowWasClosed after the window has closed.
    /// </summary>
    public partial class ShowBalance : Window
    {
        private readonly decimal _withdrawBonusLimit;
        private bool _writeOffChosen;

        /// <summary>
        /// Whole bonuses to write off, never more than the limit the window was opened with; 0 when
        /// the window was closed without "Списать".
        /// </summary>
        public int BonusesToWriteOff { get; set; }

        /// <summary>
        /// True when the window was closed by "Назад" or otherwise without "Списать".
        /// </summary>
        public bool WindowWasClosed { get; private set; }

        public ShowBalance(IViewManager viewManager, GuestRegistrationResponse guest, IOrder order, decimal withdrawBonusLimit)
        {
            InitializeComponent();

            _withdrawBonusLimit = withdrawBonusLimit;

            GuestNameTextBlock.Text = $"{guest?.Name} {guest?.Surname}".Trim();
            BalanceTextBlock.Text = (guest?.TotalBalance ?? 0).ToString(CultureInfo.InvariantCulture);
            // The limit is offered as the amount, so the cashier sees the most that can be written off.
            AmountTextBox.Text = Math.Floor(Math.Max(decimal.Zero, withdrawBonusLimit)).ToString(CultureInfo.InvariantCulture);
            AmountTextBox.SelectAll();
        }

        private void WriteOffButton_Click(object sender, RoutedEventArgs e)
        {
            if (!AmountTextBox.Text.TryParseDecimalWithIgnoredCulture(out var amount) || amount < 0)
            {
                AmountTextBox.SelectAll();
                    return;
            }

            // An amount above the limit is cut down to the limit; bonuses are written off whole.
            BonusesToWriteOff = Convert.ToInt32(Math.Floor(Math.Max(decimal.Zero, Math.Min(amount, _withdrawBonusLimit))));
            _writeOffChosen = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_writeOffChosen)
            {
                WindowWasClosed = true;
            }

            base.OnClosing(e);
        }
    }
}
