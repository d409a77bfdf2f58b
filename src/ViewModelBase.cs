using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SalesInsightUtilityExe
{
    /// <summary>
    /// ViewModelBase notifies the bound views when a property changes.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sets the field and raises PropertyChanged.
        /// </summary>
        /// <returns>True when the value changed</returns>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
