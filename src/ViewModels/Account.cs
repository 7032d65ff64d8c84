/*
 * Holds one account's display values and raises PropertyChanged when the username, default flag or
 * status changes, so bound views refresh. Each of those setters goes through SetProperty, which
 * raises nothing when the new value equals the old one. Id and LastUsed are plain properties and
 * raise no event.
 */
using System.ComponentModel;

namespace LiveAIHost.ViewModels
{
    public class Account : INotifyPropertyChanged
    {
        private string _username = string.Empty;
        private bool _isDefault;
        private AccountStatus _status;

        public string Id { get; set; } = string.Empty;
        public string Username { get => _username; set => SetProperty(ref _username, value, nameof(Username)); }
        public bool IsDefault { get => _isDefault; set => SetProperty(ref _isDefault, value, nameof(IsDefault)); }
        public AccountStatus Status
        {
            get => _status;
            set
            {
                SetProperty(ref _status, value, nameof(Status));
                // StatusText is derived from Status and has no setter, so its change is announced
                // here; this fires even when Status was unchanged, because it sits outside
                // SetProperty's equality check.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
            }
        }
        public string LastUsed { get; set; } = "Not used yet";
        public string StatusText => Status.ToString();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The accounts list shows these values, so an update, rename or new default must reach
        /// it.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, string propertyName)
        {
            if (!Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
