using System;
using System.ComponentModel;

namespace PluginInstance.PelveTo.Wpfs.Certificates
{
    /// <summary>
    /// One dish of a dish certificate. IsSelected raises PropertyChanged, so choosing one dish of a
    /// single-choice certificate clears the others on screen too.
    /// </summary>
    public class CertificateDishModel : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Id of the front's product
        /// </summary>
        public Guid ProductId { get; set; }

        /// <summary>
        /// Name of the product, as the front knows it
        /// </summary>
        public string Name { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                    return;

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }
}
