/*
 * Keeps the chosen level for pipe elevation tagging in a static property. A bindable proxy writes
 * that property and raises a change event only when the value actually differs. Every proxy
 * instance shares the static level, but each proxy fills its own Levels list.
 */
using Autodesk.Revit.DB;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZaldeTia.UtilitiesLibrary.xTagPipeElevation
{
    public class PipeElevationOptions
    {
        public static Level SelectedLevel { get; set; } = null;
    }   //e/o class


    public class ProxyPipeElevationOptions : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Level SelectedLevel
        {
            get => PipeElevationOptions.SelectedLevel;
            set
            {
                if (PipeElevationOptions.SelectedLevel != value)
                {
                    PipeElevationOptions.SelectedLevel = value;
                    // CallerMemberName fills in "SelectedLevel" here, the only property that
                    // raises a change event.
                    OnPropertyChanged();
                }
            }
        }

        public ObservableCollection<Level> Levels { get; set; }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
