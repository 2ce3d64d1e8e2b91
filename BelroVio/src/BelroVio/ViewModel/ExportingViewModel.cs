/*
 * Exposes a progress value for binding. Every set raises PropertyChanged, even for the same value,
 * and no range is enforced.
 */
using System.ComponentModel;

namespace BelroVio.ViewModel
{
    public class ExportingViewModel : INotifyPropertyChanged
    {
        private double m_processValue;

        public double ProcessValue
        {
            get { return m_processValue; }
            set
            {
                m_processValue = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProcessValue"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
