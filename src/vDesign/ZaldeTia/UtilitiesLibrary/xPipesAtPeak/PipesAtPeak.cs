/*
 * Keeps the settings for placing pipes at a peak and exposes them to a bound view.
 * PipesAtPeakOptions holds the values in static properties. ProxyPipeAtPeakOptions reads and
 * writes them and converts the nipple length between stored inches and displayed millimetres. It
 * also derives visibility flags that show each option's details only while that option is on.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Windows;
using utilsNameSpace;
using BelsaVia;
using FenmeRia;
using ZenbeRel;

namespace ZaldeTia.UtilitiesLibrary.xPipesAtPeak
{
    public static class PipesAtPeakOptions
    {
        public static bool UseNipple { get; set; } = false;
        /// <summary>
        /// Stored in inches; the proxy shows it in millimetres.
        /// </summary>
        public static double NippleLength { get; set; } = 4;
        public static bool SeekIntercept { get; set; } = true;
            
        public static bool UseFixedLengthNipple { get; set; } = false;            
        
        public static InterceptMode InterceptMode { get; set; } = InterceptMode.EXTEND;
    }

    /// <summary>
    /// Instances share state through the static options. The UseNipple and SeekIntercept setters
    /// notify on every set, while the others notify only on a change.
    /// </summary>
    public class ProxyPipeAtPeakOptions : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public bool UseFixedLengthNipple
        {
            get => PipesAtPeakOptions.UseFixedLengthNipple;
            set 
            { 
                if (PipesAtPeakOptions.UseFixedLengthNipple != value)
                {
                    PipesAtPeakOptions.UseFixedLengthNipple = value;
                    OnPropertyChanged("UseFixedLengthNipple");
                    // NippleLengthVisibility depends on both this flag and UseNipple, so both
                    // setters announce it.
                    OnPropertyChanged("NippleLengthVisibility");
                }
            }
        }

        public InterceptMode InterceptMode
        {
            get => PipesAtPeakOptions.InterceptMode;
            set 
            {
                if (PipesAtPeakOptions.InterceptMode != value)
                {
                    PipesAtPeakOptions.InterceptMode = value;
                    OnPropertyChanged("InterceptMode");
                }
            }
        }
        
        /// <summary>
        /// Maps each mode to its display label for a list in the view; the constructor fills it
        /// with two entries.
        /// </summary>
        public Dictionary<InterceptMode, string> InterceptModes { get; } = new Dictionary<InterceptMode, string>();

        public bool UseNipple
        {
            get => PipesAtPeakOptions.UseNipple;
            set 
            { 
                PipesAtPeakOptions.UseNipple = value;
                OnPropertyChanged("UseNipple");
                OnPropertyChanged("NippleVisibility");
                OnPropertyChanged("NippleLengthVisibility");
            }
        }

        public bool SeekIntercept
        {
            get => PipesAtPeakOptions.SeekIntercept;
            set
            {
                PipesAtPeakOptions.SeekIntercept = value;
                OnPropertyChanged("SeekIntercept");
                OnPropertyChanged("SeekVisibility");
            }
        }

        public double NippleLength
        {
            get => convertMetricImperial.InchtoMm(PipesAtPeakOptions.NippleLength);
            set
            {
                if (PipesAtPeakOptions.NippleLength != convertMetricImperial.MmToInch(value, false))
                {
                    PipesAtPeakOptions.NippleLength = convertMetricImperial.MmToInch(value, false);
                    OnPropertyChanged("NippleLength");
                }
            }
        }

        public Visibility NippleVisibility
        { 
            get 
            {
                if (!UseNipple) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Visibility NippleLengthVisibility
        {
            get
            {
                // For example, UseNipple on with UseFixedLengthNipple off collapses the length
                // field, and turning both on shows it.
                if (!UseNipple || !UseFixedLengthNipple) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Visibility SeekVisibility
        {
            get
            {
                if (!SeekIntercept) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public ProxyPipeAtPeakOptions()
        {
            InterceptModes.Add(InterceptMode.EXTEND, "Extend Both");
            InterceptModes.Add(InterceptMode.KEEPFIRST, "Keep First Elevation");
        }
    }
}
