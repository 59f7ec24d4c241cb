/*
 * Update-check settings that UpdateService reads and writes through the loaded config's Update
 * property; both setters raise PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace pelnetra.Models
{
    public class UpdateConfig : INotifyPropertyChanged
    {
        /// <summary>
        /// Empty by default, which turns the update check off.
        /// </summary>
        private string _updateCheckUrl = "";
        public string UpdateCheckUrl
        {
            get => _updateCheckUrl;
            set { _updateCheckUrl = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Written by MarkUpdatePrompted as yyyy-MM-dd; empty means no prompt has been recorded.
        /// </summary>
        private string _lastPromptDate = "";
        public string LastPromptDate
        {
            get => _lastPromptDate;
            set { _lastPromptDate = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
