using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PluginInstance.PelveTo.Dto.GetGuest;
using PluginInstance.PelveTo.Dto.GuestRegistration;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace PluginInstance.PelveTo.Wpfs
{
    /// <summary>
    /// Registers a new guest in the loyalty service. The window stays open when the service refuses,
    /// so the cashier can correct the data and try again.
    /// </summary>
    public partial class GuestRegistrationForm : Window
    {
        private readonly IViewManager _viewManager;

        public GuestRegistrationForm(IViewManager viewManager)
        {
            InitializeComponent();

            _viewManager = viewManager;
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            // Empty optional fields are left out of the request by GuestRegistrationRequest itself.
            var request = new GuestRegistrationRequest(
                PhoneTextBox.Text.Trim(),
                NameTextBox.Text.Trim(),
                SurnameTextBox.Text.Trim(),
                PatronymicTextBox.Text.Trim(),
                null,
                BirthDatePicker.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                (GenderComboBox.SelectedItem as ComboBoxItem)?.Tag as string);

            IsEnabled = false;
            try
            {
                // The request runs off the window's thread, so the window is not blocked while the
                // service answers. Result keeps the service errors wrapped in an AggregateException,
                // which HandleExceptionHelper turns into a popup.
                var guest = await Task.Run(() => ApiClient.Instance.PostRequestAsync<GuestRegistrationRequest, GuestRegistrationResponse>(
                    request, "loyalty/guest/register", nameof(GuestRegistrationForm), false, false, false).Result);

                PluginContext.Log.Info($"{LoyaltyProvider.Source}Guest {guest?.Id} {guest?.Name} {guest?.Surname} was registered");
                Close();
                _viewManager.ShowOkPopup("Pelveto", $"Гость {guest?.Name} {guest?.Surname} зарегистрирован.");
            }
            catch (Exception exception)
            {
                HandleExceptionHelper.Handle(exception, nameof(RegisterButton_Click), _viewManager);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
