/*
 * One row of the export settings list. Its check state is IsExport, which raises PropertyChanged.
 * Name, Value and the IsEnabled field are set once by the constructor.
 */
using System.ComponentModel;

namespace BelroVio.Model
{
    /// <summary>
    /// 导出参数的一行。
    /// </summary>
    public class ExportSetting : INotifyPropertyChanged
    {
        private bool m_isExport;
        public bool IsEnabled;

        public ExportSetting(bool isExport, bool isEnabled, string name, string value)
        {
            // The backing field is set directly, so no change event fires during construction.
            m_isExport = isExport;
            IsEnabled = isEnabled;
            Name = name;
            Value = value;
        }

        public bool IsExport
        {
            get { return m_isExport; }
            set
            {
                m_isExport = value;
                // Raised on every set, even when the value is unchanged.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsExport"));
            }
        }
        public string Name { get; set; }
        public string Value { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
