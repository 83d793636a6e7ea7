/*
 * Holds the flex-to-sprinkler settings as static state read by Flex2Sprinkler, plus a bindable
 * wrapper for a WPF dialog. Flex2SprinklerOptions keeps the values for the session. Every
 * ProxyFlex2SprinklerOptions instance reads and writes those same statics, raising PropertyChanged
 * so bound controls refresh. Any number of proxies therefore share one set of values. The flex
 * type starts null and must be chosen before ConnectSprinklers runs, or that method throws.
 */
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.DB;
using BelsaVia;
using static ZaldeTia.UtilitiesLibrary.xFlex2Sprinkler.Flex2SprinklerOptions;

namespace ZaldeTia.UtilitiesLibrary.xFlex2Sprinkler
{
    public static class Flex2SprinklerOptions
    {
        /// <summary>
        /// The value is in Revit internal feet, so 1/12.0 is one inch. It is used only when
        /// CreateFinalCouplingOrReducer is true.
        /// </summary>
        private static double _flexDiameter = 1 / 12.0; //diameter for new flex pipe
        public static double FlexDiameter
        {
            get => _flexDiameter;
            set => _flexDiameter = value;
        }
        /// <summary>
        /// Null until set from the dialog; ConnectSprinklers throws while it is still null.
        /// </summary>
        private static FlexPipeType _flexPipeType = null;
        public static FlexPipeType FlexPipeType
        {
            get => _flexPipeType;
            set => _flexPipeType = value;
        }

        /// <summary>
        /// Kept in inches; ConnectSprinklers divides by 12 to compare against distances in feet.
        /// </summary>
        private static double _crossOffset = 4;  //value in inch
        private static bool _createFinalCouplingOrReducer = true;  //by default create a reducer at the end of the flex pipe if it differs to the sprinkler connection diameter
        /// <summary>
        /// Cross pairing is only done for SIDE connections, so cross settings matter only then.
        /// </summary>
        public static bool ShowCrossOptions
        {
            get => ConnectionOrientation == ConnectionOrientation.SIDE;
        }



        /// <summary>
        /// Selects how branches reach the pipe: from the side, with possible crosses, or from
        /// straight above or below.
        /// </summary>
        private static ConnectionOrientation _connectionOrientation = ConnectionOrientation.SIDE;
        public static ConnectionOrientation ConnectionOrientation
        {
            get => _connectionOrientation;
            set => _connectionOrientation = value;
        }

        public static double CrossOffset
        {
            get => _crossOffset;
            set => _crossOffset = value;
        }
        public static bool CreateFinalCouplingOrReducer
        {
            get => _createFinalCouplingOrReducer;
            set => _createFinalCouplingOrReducer = value;
        }
    }   //e/o class Flex2SprinklerOptions
    /// <summary>
    /// Each setter writes through to the static options and then raises PropertyChanged for the
    /// edited property.
    /// </summary>
    public class ProxyFlex2SprinklerOptions : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Unlike the other values, this list belongs to the proxy instance and starts empty until
        /// the caller fills it.
        /// </summary>
        private ObservableCollection<FlexPipeType> _flexPipeTypes = new ObservableCollection<FlexPipeType>();
        /// <summary>
        /// The size list is built once per proxy by the helper with its fixed arguments.
        /// </summary>
        private Dictionary<double, string> _flexPipeSizes = utilsNameSpace.pipeSizes.create(0.5, 2.0, 15, 50);

        public double FlexDiameter
        {
            get => Flex2SprinklerOptions.FlexDiameter;
            set
            {
                Flex2SprinklerOptions.FlexDiameter = value;
                OnPropertyChanged(nameof(FlexDiameter));
            }
        }
        public ObservableCollection<FlexPipeType> FlexPipeTypes
        {
            get => _flexPipeTypes;
            set
            {
                _flexPipeTypes = value;
                OnPropertyChanged(nameof(FlexPipeTypes));
            }
        }
        public FlexPipeType FlexPipeType
        {
            get => Flex2SprinklerOptions.FlexPipeType;
            set
            {
                Flex2SprinklerOptions.FlexPipeType = value;
                OnPropertyChanged(nameof(FlexPipeType));
            }
        }

        public Visibility CanSeeCrosses
        {
            // Reads the proxy's own ConnectionOrientation, which returns the static value.
            get => ConnectionOrientation == ConnectionOrientation.SIDE ? Visibility.Visible : Visibility.Collapsed;
        }
        public Visibility CrossMarginVisibility
        {
            get => ShowCrossOptions ? Visibility.Visible : Visibility.Collapsed;
        }
        public ConnectionOrientation ConnectionOrientation
        {
            get => Flex2SprinklerOptions.ConnectionOrientation;
            set
            {
                Flex2SprinklerOptions.ConnectionOrientation = value;

                // CrossMarginVisibility is derived from the orientation, so a change event is
                // raised for it as well, letting bound controls show or hide.
                OnPropertyChanged(nameof(ConnectionOrientation));
                OnPropertyChanged(nameof(CrossMarginVisibility));

            }
        }

        public Dictionary<ConnectionOrientation, string> ConnectionOrientations
        {
            // A new dictionary is built on each read, mapping each orientation to the label shown
            // in the dialog.
            get => new Dictionary<ConnectionOrientation, string>()
            {
                { ConnectionOrientation.SIDE, "Side" },
                { ConnectionOrientation.TOP, "Top" },
                { ConnectionOrientation.BOTTOM, "Bottom" }
            };
        }

        public Dictionary<double, string> FlexPipeSizes => _flexPipeSizes;

        public double CrossOffset
        {
            // The dialog works in millimetres while the stored value stays in inches, so both
            // directions go through the conversion helper.
            get => utilsNameSpace.convertMetricImperial.InchtoMm(Flex2SprinklerOptions.CrossOffset);  //convert inches to mm
            set
            {
                Flex2SprinklerOptions.CrossOffset = utilsNameSpace.convertMetricImperial.MmToInch(value, false);
                OnPropertyChanged(nameof(CrossOffset));
            }
        }

        public bool CreateFinalCouplingOrReducer
        {
            get => Flex2SprinklerOptions.CreateFinalCouplingOrReducer;
            set
            {
                Flex2SprinklerOptions.CreateFinalCouplingOrReducer = value;
                OnPropertyChanged(nameof(CreateFinalCouplingOrReducer));
            }
        }

    }   //e/o class
}
