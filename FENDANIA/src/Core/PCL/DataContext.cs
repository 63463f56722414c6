using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Core.PCL
{
    /// <summary>
    /// Base of the view models that views bind to: raises PropertyChanged for a property name.
    /// </summary>
    public class DataContext : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
