using Newtonsoft.Json;

namespace PluginInstance.PelveTo.Dtos.WindowContent
{
    /// <summary>
    /// Настройки ширины и высоты окна открываемого плагином
    /// </summary>
    public class WindowSize
    {
        /// <summary>
        /// Ширина окна
        /// </summary>
        [JsonProperty("width")]
        public double Width { get; set; }
        /// <summary>
        /// Высота окна
        /// </summary>
        [JsonProperty("height")]
        public double Height { get; set; }

        /// <summary>
        /// Values are stored as given; no range or sign check is made here.
        /// </summary>
        public WindowSize(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }
}
