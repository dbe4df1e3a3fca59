using System.Windows;

namespace PluginInstance.PelveTo.Wpf
{
    /// <summary>
    /// Shows a message sent by the loyalty service (show_info.windows) until the cashier closes it.
    /// </summary>
    public partial class NotificationWindowView : Window
    {
        public NotificationWindowView(string message, string title)
        {
            InitializeComponent();

            Title = title;
            TitleTextBlock.Text = title;
            MessageTextBlock.Text = message;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
