/*
 * Holds the text for a loading view in a single LoadingText property. The constructor sets
 * nothing, so the text is null until assigned.
 */
using PropertyChanged;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvraLor.ViewModels
{
    public class LoadingViewModel : INotifyPropertyChanged
    {
        private string loadingText;

        public event PropertyChangedEventHandler PropertyChanged;

        public string LoadingText { get => loadingText; set => loadingText = value; }

        public LoadingViewModel()
        {
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }
    }
}
