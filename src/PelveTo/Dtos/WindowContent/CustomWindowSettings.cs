namespace PluginInstance.PelveTo.Dtos.WindowContent
{
    /// <summary>
    /// Размеры окна плагина по умолчанию
    /// </summary>
    public class CustomWindowSettings
    {
        /// <summary>
        /// Размер окна плагина по умолчанию. Будет использован, если в настройках не заданы другие значения. Рекомендовано задать перед использованием окна
        /// </summary>
        public static double DefaultWindowHeight { get; set; } = 600;

        /// <summary>
        /// Длина окна плагина по умолчанию. Будет использован, если в настройках не заданы другие значения. Рекомендовано задать перед использованием окна
        /// </summary>
        public static double DefaultWindowWidth { get; set; } = 800;
    }
}
