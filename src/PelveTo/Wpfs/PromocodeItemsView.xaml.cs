using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using PluginInstance.PelveTo.Dto.DiscountsAndGifts;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace PluginInstance.PelveTo.Wpfs
{
    /// <summary>
    /// The promo codes of the order (order external data "PromocodeData"). Every added or deleted
    /// code is saved on the order and sent to the loyalty service, whose discounts and gifts are
    /// then applied to the order; the service's word on the promo code is shown under the list.
    /// </summary>
    public partial class PromocodeItemsView : Window
    {
        private readonly IViewManager _viewManager;
        private readonly IOrder _order;
        private readonly IOperationService _operationService;
        private readonly ObservableCollection<string> _promocodes;

        public PromocodeItemsView(IViewManager viewManager, IOrder order, IOperationService operationService)
        {
            InitializeComponent();

            _viewManager = viewManager;
            _order = order;
            _operationService = operationService;

            var promocodeData = order.TryGetOrderExternalDataByKey(LoyaltyProvider.PromocodeExternalDataKey);
            _promocodes = string.IsNullOrEmpty(promocodeData)
                ? new ObservableCollection<string>()
                : JsonConvert.DeserializeObject<ObservableCollection<string>>(promocodeData);
            PromocodesListBox.ItemsSource = _promocodes;
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var promocode = PromocodeTextBox.Text.Trim();
            if (string.IsNullOrEmpty(promocode))
                return;

            PromocodeTextBox.Clear();
            // A code already on the order is not added twice.
            if (_promocodes.Contains(promocode))
                return;

            _promocodes.Add(promocode);
            await SaveAndApplyAsync(nameof(AddButton_Click));
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(PromocodesListBox.SelectedItem is string promocode))
                return;

            _promocodes.Remove(promocode);
            await SaveAndApplyAsync(nameof(DeleteButton_Click));
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs off the window's thread, so the window is not blocked while the service answers.
        /// </summary>
        private async Task SaveAndApplyAsync(string callerName)
        {
            var promocodes = _promocodes.ToList();

            IsEnabled = false;
            try
            {
                var promocodeStatus = await Task.Run(() => SaveAndApply(promocodes));
                StatusTextBlock.Text = promocodeStatus == null
                    ? string.Empty
                    : !string.IsNullOrEmpty(promocodeStatus.Error) ? promocodeStatus.Error : promocodeStatus.Message;
            }
            catch (Exception exception)
            {
                HandleExceptionHelper.Handle(exception, callerName, _viewManager);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private PromocodeStatus SaveAndApply(List<string> promocodes)
        {
            var order = PluginContext.Operations.GetOrderById(_order.Id);
            _operationService.AddOrderExternalDataWithRetries(LoyaltyProvider.PromocodeExternalDataKey, JsonConvert.SerializeObject(promocodes), false, order, LoyaltyProvider.Credentials);

            order = PluginContext.Operations.GetOrderById(_order.Id);
            MakeDiscountsResponse response = LoyaltyHelper.GetDiscountsAndGiftsInfo(order, LoyaltyHelper.GetGuestIdFromOrder(order), promocodes);
            LoyaltyProvider.CheckLoyaltyResponse(response, _operationService, order);

            return response?.Order?.PromocodeStatus;
        }
    }
}
