using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using PluginInstance.PelveTo.Dto.Certificate;
using PluginInstance.PelveTo.Wpfs.Certificates;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace PluginInstance.PelveTo.Wpfs
{
    /// <summary>
    /// The certificates applied to the order (order external data "CertificateData"). A certificate
    /// is added by its number, the dishes of a dish certificate are chosen and stored by "Edit", and
    /// a certificate is removed by "Remove". Every change is saved on the order and sent to the
    /// loyalty service, whose discounts and gifts are then applied to the order.
    /// </summary>
    public partial class CertificateView : Window
    {
        private readonly IViewManager _viewManager;
        private readonly IOrder _order;
        private readonly IOperationService _operationService;
        private readonly ObservableCollection<CertificateModel> _certificates;

        public CertificateView(IViewManager viewManager, IOrder order, IOperationService operationService)
        {
            InitializeComponent();

            _viewManager = viewManager;
            _order = order;
            _operationService = operationService;

            var certificateData = order.TryGetOrderExternalDataByKey(LoyaltyProvider.AppliedCertificateExternalDataKey);
            _certificates = string.IsNullOrEmpty(certificateData)
                ? new ObservableCollection<CertificateModel>()
                : JsonConvert.DeserializeObject<ObservableCollection<CertificateModel>>(certificateData);
            CertificatesListBox.ItemsSource = _certificates;
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var number = NumberTextBox.Text.Trim();
            if (string.IsNullOrEmpty(number))
                return;

            await RunAsync(nameof(AddButton_Click), async () =>
            {
                var certificate = await Task.Run(() => GetCertificate(number));
                NumberTextBox.Clear();

                // A certificate already on the order is only selected, not added twice.
                var appliedCertificate = _certificates.FirstOrDefault(c => c.Id == certificate.Id);
                if (appliedCertificate != null)
                {
                    CertificatesListBox.SelectedItem = appliedCertificate;
                    return;
                }

                _certificates.Add(certificate);
                // Selected, so the dishes of a dish certificate can be chosen next.
                CertificatesListBox.SelectedItem = certificate;
                await SaveAndApplyAsync();
            });
        }

        private async void EditButton_Click(object sender, RoutedEventArgs e)
        {
            if (CertificatesListBox.SelectedItem == null)
                return;

            await RunAsync(nameof(EditButton_Click), SaveAndApplyAsync);
        }

        private async void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(CertificatesListBox.SelectedItem is CertificateModel certificate))
                return;

            _certificates.Remove(certificate);
            await RunAsync(nameof(RemoveButton_Click), SaveAndApplyAsync);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// A certificate whose dishes may not be chosen together keeps only the dish checked last.
        /// </summary>
        private void DishCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (!(CertificatesListBox.SelectedItem is CertificateModel certificate) || certificate.DishMultiselect)
                return;

            if (!((sender as FrameworkElement)?.DataContext is CertificateDishModel checkedDish))
                return;

            foreach (var dish in certificate.Dishes.Where(d => d != checkedDish))
            {
                dish.IsSelected = false;
            }
        }

        /// <summary>
        /// The window is disabled while an action runs; errors go to HandleExceptionHelper, which shows
        /// the loyalty service's refusals as popups.
        /// </summary>
        private async Task RunAsync(string callerName, Func<Task> action)
        {
            IsEnabled = false;
            try
            {
                await action();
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

        /// <summary>
        /// Asks the loyalty service for a certificate to use (not for sale). Result keeps the service
        /// errors wrapped in an AggregateException, as HandleExceptionHelper expects them.
        /// </summary>
        private static CertificateModel GetCertificate(string number)
        {
            var response = ApiClient.Instance.PostRequestAsync<GetCertificateRequest, GetCertificateResponse>(
                new GetCertificateRequest(number, false), "loyalty/certificate/get", nameof(CertificateView), false, false, false).Result;

            var isDishCertificate = response.CertificateType == CertificateType.FixedDish || response.CertificateType == CertificateType.DishOfChoice;
            var isMoneyCertificate = response.CertificateType == CertificateType.FreeSum || response.CertificateType == CertificateType.Electronic;

            return new CertificateModel
            {
                Id = response.Id,
                Number = number,
                Title = response.Title,
                Nominal = response.Nominal,
                IsMoneyCertificate = isMoneyCertificate,
                IsDiscountCertificate = !isDishCertificate && !isMoneyCertificate,
                DishMultiselect = response.DishMultiselect,
                // The dishes of a fixed-dish certificate are all chosen from the start.
                Dishes = response.Dishes?.Select(d => new CertificateDishModel
                {
                    ProductId = d.DishId,
                    Name = PluginContext.Operations.TryGetProductById(d.DishId)?.Name ?? d.DishId.ToString(),
                    IsSelected = response.CertificateType == CertificateType.FixedDish
                }).ToList() ?? new List<CertificateDishModel>()
            };
        }

        /// <summary>
        /// The list is written on the window's thread; the order is changed and the service asked off
        /// it, so the window is not blocked while the service answers.
        /// </summary>
        private Task SaveAndApplyAsync()
        {
            var certificateData = JsonConvert.SerializeObject(_certificates);
            return Task.Run(() => SaveAndApply(certificateData));
        }

        private void SaveAndApply(string certificateData)
        {
            var order = PluginContext.Operations.GetOrderById(_order.Id);
            _operationService.AddOrderExternalDataWithRetries(LoyaltyProvider.AppliedCertificateExternalDataKey, certificateData, false, order, LoyaltyProvider.Credentials);

            // The request reads the certificates from the order, so the order is read again after
            // the write; the promo codes on the order are sent along, as the other requests do.
            order = PluginContext.Operations.GetOrderById(_order.Id);
            var promocodeData = order.TryGetOrderExternalDataByKey(LoyaltyProvider.PromocodeExternalDataKey);
            var promocodes = string.IsNullOrEmpty(promocodeData)
                ? new List<string>()
                : JsonConvert.DeserializeObject<List<string>>(promocodeData);

            var response = LoyaltyHelper.GetDiscountsAndGiftsInfo(order, LoyaltyHelper.GetGuestIdFromOrder(order), promocodes);
            LoyaltyProvider.CheckLoyaltyResponse(response, _operationService, order);
        }
    }
}
