using System.ComponentModel;

namespace LiveAIHost.ViewModels
{
    public class Account : INotifyPropertyChanged
    {
        public string Id { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
        public AccountStatus Status { get; set; }
        public string LastUsed { get; set; } = "Not used yet";
        /// <summary>
        /// Recomputed from Status on every read as the enum member's name; it stores nothing
        /// itself.
        /// </summary>
        public string StatusText => Status.ToString();

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
