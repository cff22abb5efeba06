using System;
using System.ComponentModel;

namespace EvraLor.ViewModels
{
    public class AboutViewModel : INotifyPropertyChanged
    {
        public string ApplicationVersion { get; set; }
        public string CopyRightYear { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public AboutViewModel()
        {
            ApplicationVersion = "Version " + App.ApplicationVersion;
            CopyRightYear = "(c) 2018-" + DateTime.Now.Year.ToString() + " ";
        }
    }
}
