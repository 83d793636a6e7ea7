using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace ZaldeTia.UtilitiesLibrary.xTagSize
{
    public static class TagSizeOptions
    {
        /// <summary>The tag type whose family gets the new text size.</summary>
        public static FamilySymbol TagFamily { get; set; }

        /// <summary>
        /// Base text size in inches; the keys of the window's size lists are these values.
        /// </summary>
        public static double TextSize { get; set; } = .09375;
    }

    /// <summary>
    /// Wrapper so the window can bind to the options; the tag list is the window's own.
    /// </summary>
    public class ProxyTagSizeOptions : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private ObservableCollection<FamilySymbol> tags = new ObservableCollection<FamilySymbol>();
        private Dictionary<double, string> sizes = new Dictionary<double, string>();

        public ObservableCollection<FamilySymbol> Tags
        {
            get => tags;
            set { tags = value; OnPropertyChanged(nameof(Tags)); }
        }

        public FamilySymbol SelectedTag
        {
            get => TagSizeOptions.TagFamily;
            set
            {
                if (TagSizeOptions.TagFamily != value)
                {
                    TagSizeOptions.TagFamily = value;
                    OnPropertyChanged(nameof(SelectedTag));
                }
            }
        }

        public Dictionary<double, string> Sizes
        {
            get => sizes;
            set { sizes = value; OnPropertyChanged(nameof(Sizes)); }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
