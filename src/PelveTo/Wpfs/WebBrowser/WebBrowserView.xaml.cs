using System.Windows;
using PluginInstance.PelveTo.Dtos.WindowContent;

namespace PluginInstance.PelveTo.Wpfs.WebBrowser
{
    /// <summary>
    /// Shows a page whose html the loyalty service made for the order. The window takes the default
    /// size from CustomWindowSettings, the size the page was requested for.
    /// </summary>
    public partial class WebBrowserView : Window
    {
        private readonly string _htmlContent;

        public WebBrowserView(string htmlContent, string title)
        {
            InitializeComponent();

            _htmlContent = htmlContent;
            Title = title;
            Width = CustomWindowSettings.DefaultWindowWidth;
            Height = CustomWindowSettings.DefaultWindowHeight;
            // Subscribed here rather than in the XAML: the code generated for a handler on the window
            // itself names the class fully, and inside PluginInstance.* "PluginInstance" is the class.
            Loaded += Window_Loaded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // NavigateToString refuses an empty string, so an empty reply shows an empty page.
            Browser.NavigateToString(string.IsNullOrEmpty(_htmlContent) ? "<html></html>" : _htmlContent);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
