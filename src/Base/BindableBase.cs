using System.ComponentModel;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Raises PropertyChanged for WPF bindings; every model and view model derives from it.
    /// </summary>
    public class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
