/*
 * Wraps one row of the virtual list together with its absolute index. Data stays null while the
 * row is loading, and each change to Index or Data also raises PropertyChanged for the property
 * that depends on it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DataVirtualization
{
    public class DataWrapper<T> : INotifyPropertyChanged where T : class
    {
        int mIndex = 0;
        T data;
        public event PropertyChangedEventHandler PropertyChanged;
        public DataWrapper(int _index)
        {
            mIndex = _index;
        }
        public int Index
        {
            get { return mIndex; }
            set
            {
                if (mIndex != value)
                {
                    mIndex = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("ItemNumber");
                }
            }
        }
        public void SetIndex(int _new_index)
        {
            Index = _new_index;
        }
        /// <summary>
        /// One-based position for display, so index 0 shows as 1.
        /// </summary>
        public int ItemNumber => Index + 1;
        public bool IsLoading => Data == null;
        public T Data
        {
            get { return data; }
            // Notifies even when set to the same row; only code in this assembly can set it.
            internal set
            {
                data = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged("IsLoading");
            }
        }
        /// <summary>
        /// True while anything is subscribed to PropertyChanged, which is how pages decide whether
        /// they are still in use.
        /// </summary>
        public bool IsInUse => PropertyChanged != null;
        void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
