/*
 * Exposes node numbering and naming settings to data binding through ProxyNodeGeneratorOptions,
 * whose properties read and write the static NodeGeneratorOptions. Each setter writes only when
 * the value differs and then raises PropertyChanged for that property. For the two flags, it also
 * raises the derived Visibility property. The storage is static, so all proxy instances see the
 * same values. Only the instance whose setter ran raises notifications.
 */
using System.Windows.Forms;

using System.Data.Common;
using System.Windows.Controls;
using BelsaVia;
using System.Windows.Media.Media3D;


using System.ComponentModel;

namespace vCalc
{
    namespace Managers
    {
        public class ProxyNodeGeneratorOptions : INotifyPropertyChanged
        {
            public int StartingSprinklerNodeNumber
            {
                get { return NodeGeneratorOptions.StartingSprinklerNodeNumber; }
                set
                {
                    // Skipping equal values means no PropertyChanged is raised when a binding
                    // writes back what it just read.
                    if (NodeGeneratorOptions.StartingSprinklerNodeNumber != value)
                    {
                        NodeGeneratorOptions.StartingSprinklerNodeNumber = value;
                        OnPropertyChanged("StartingSprinklerNodeNumber");
                    }
                }
            }

            public int StartingNodeNumber
            {
                get { return NodeGeneratorOptions.StartingNodeNumber; }
                set
                {
                    if (NodeGeneratorOptions.StartingNodeNumber != value)
                    {
                        NodeGeneratorOptions.StartingNodeNumber = value;
                        OnPropertyChanged("StartingNodeNumber");
                    }
                }
            }

            public string SprinklerPrefix
            {
                get { return NodeGeneratorOptions.SprinklerPrefix; }
                set
                {
                    if (NodeGeneratorOptions.SprinklerPrefix != value)
                    {
                        NodeGeneratorOptions.SprinklerPrefix = value;
                        OnPropertyChanged("SprinklerPrefix");
                    }
                }
            }

            public string NodePrefix
            {
                get { return NodeGeneratorOptions.NodePrefix; }
                set {
                    if (NodeGeneratorOptions.NodePrefix != value)
                    {
                        NodeGeneratorOptions.NodePrefix = value;
                        OnPropertyChanged("NodePrefix");
                    }
                }
            }

            public bool RenameSprinklers
            {
                get { return NodeGeneratorOptions.RenameSprinklers; }
                set
                {
                    if ( NodeGeneratorOptions.RenameSprinklers != value)
                    {
                        NodeGeneratorOptions.RenameSprinklers = value;
                        OnPropertyChanged("RenameSprinklers");
                        // SprinklerVisibility has no setter and depends on this flag, so its name
                        // is raised here to make bound controls re-read it.
                        OnPropertyChanged("SprinklerVisibility");
                    }
                }
            }

            /// <summary>
            /// Collapsed while RenameSprinklers is false, Visible otherwise.
            /// </summary>
            public System.Windows.Visibility SprinklerVisibility
            {
                get
                {
                    if(!NodeGeneratorOptions.RenameSprinklers)
                    {
                        return System.Windows.Visibility.Collapsed;
                    }
                    else
                    {
                        return System.Windows.Visibility.Visible;
                    }
                }
            }

            public bool UseNodePrefix
            {
                get { return NodeGeneratorOptions.UseNodePrefix; }
                set
                {
                    if (NodeGeneratorOptions.UseNodePrefix != value)
                    {
                        NodeGeneratorOptions.UseNodePrefix = value;
                        OnPropertyChanged("UseNodePrefix");
                        // NodePrefixVisibility is derived from this flag, so it is announced along
                        // with it.
                        OnPropertyChanged("NodePrefixVisibility");
                    }
                }
            }

            /// <summary>
            /// Collapsed while UseNodePrefix is false, Visible otherwise.
            /// </summary>
            public System.Windows.Visibility NodePrefixVisibility
            {
                get
                {
                    if (!NodeGeneratorOptions.UseNodePrefix)
                    {
                        return System.Windows.Visibility.Collapsed;
                    }
                    else
                    {
                        return System.Windows.Visibility.Visible;
                    }
                }
            }

            public bool UseSprinklerNodeNumber
            {
                get { return NodeGeneratorOptions.UseSprinklerNodeNumber; }
                set
                {
                    if (NodeGeneratorOptions.UseSprinklerNodeNumber != value)
                    {
                        NodeGeneratorOptions.UseSprinklerNodeNumber = value;
                        OnPropertyChanged("UseSprinklerNodeNumber");
                    }
                }
            }

            public bool ShareNodesBetweenDesignAreas
            {
                get { return NodeGeneratorOptions.ShareNodesBetweenDesignAreas; }
                set
                {
                    if (NodeGeneratorOptions.ShareNodesBetweenDesignAreas != value)
                    {
                        NodeGeneratorOptions.ShareNodesBetweenDesignAreas = value;
                        OnPropertyChanged("ShareNodesBetweenDesignAreas");
                    }
                }
            }

            public string UnusedNodePrefix
            {
                get { return NodeGeneratorOptions.UnusedNodePrefix; }
                set
                {
                    if (NodeGeneratorOptions.UnusedNodePrefix != value)
                    {
                        NodeGeneratorOptions.UnusedNodePrefix = value;
                        OnPropertyChanged("UnusedNodePrefix");
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Raises nothing when no handler is attached; the names passed must match the property
            /// names for bindings to react.
            /// </summary>
            protected void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        /// <summary>
        /// Process-wide settings shared by every proxy instance; initial values are set once when
        /// the class is first used.
        /// </summary>
        internal static class NodeGeneratorOptions
        {
            /// <summary>
            /// Both numbering sequences start at 100 by default.
            /// </summary>
            public static int StartingSprinklerNodeNumber { get; set; } = 100;
            public static int StartingNodeNumber { get; set; } = 100;
            /// <summary>
            /// Both prefixes are copied from configHA at type initialization; later changes to
            /// configHA do not reach these properties unless they are set again.
            /// </summary>
            public static string SprinklerPrefix { get; set; } = configNameSpace.configHA.sprinklerPrefix;
            public static string NodePrefix { get; set; } = configNameSpace.configHA.nodePrefix;
            public static bool RenameSprinklers { get; set; } = true;
            public static bool UseNodePrefix { get; set; } = true;
            public static bool UseSprinklerNodeNumber { get; set; } = true;

            public static bool ShareNodesBetweenDesignAreas { get; set; } = true;

            /// <summary>
            /// Default prefix "U" unless it is set through the proxy.
            /// </summary>
            public static string UnusedNodePrefix { get; set; } = "U"; 
        }
    }
}
