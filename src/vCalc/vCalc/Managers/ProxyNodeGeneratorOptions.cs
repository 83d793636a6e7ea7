/*
 * Exposes the static NodeGeneratorOptions as instance properties so that WPF bindings get change
 * notifications. Each setter writes through to the static property and raises PropertyChanged only
 * when the value really changes. The two Visibility properties are computed from their flags and
 * are notified along with them. All instances share the same static values, but only the instance
 * whose setter ran raises the event, and writes made directly to NodeGeneratorOptions reach no
 * binding.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace vCalc.Managers;

// proxy class to allow users to bind the core
// NodeGeneratorOptions class to UI controls
public class ProxyNodeGeneratorOptions : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    public int StartingSprinklerNodeNumber
    {
        get => NodeGeneratorOptions.StartingSprinklerNodeNumber;
        set
        {
            // Comparing first avoids raising PropertyChanged when a binding writes back the value
            // it already holds.
            if (NodeGeneratorOptions.StartingSprinklerNodeNumber != value)
            {
                NodeGeneratorOptions.StartingSprinklerNodeNumber = value;
                OnPropertyChanged();
            }
        }
    }

    public int StartingNodeNumber
    {
        get => NodeGeneratorOptions.StartingNodeNumber;
        set
        {
            if (NodeGeneratorOptions.StartingNodeNumber != value)
            {
                NodeGeneratorOptions.StartingNodeNumber = value;
                OnPropertyChanged();
            }
        }
    }

    public string SprinklerPrefix
    {
        get => NodeGeneratorOptions.SprinklerPrefix;
        set
        {
            // Strings compare by value, so typing in the same prefix again raises nothing.
            if (NodeGeneratorOptions.SprinklerPrefix != value)
            {
                NodeGeneratorOptions.SprinklerPrefix = value;
                OnPropertyChanged();
            }
        }
    }

    public string NodePrefix
    {
        get => NodeGeneratorOptions.NodePrefix;
        set
        {
            if (NodeGeneratorOptions.NodePrefix != value)
            {
                NodeGeneratorOptions.NodePrefix = value;
                OnPropertyChanged();
            }
        }
    }

    public bool RenameSprinklers
    {
        get => NodeGeneratorOptions.RenameSprinklers;
        set
        {
            if (NodeGeneratorOptions.RenameSprinklers != value)
            {
                NodeGeneratorOptions.RenameSprinklers = value;
                // This raises a change for RenameSprinklers itself, so bindings to it are told of
                // the change.
                OnPropertyChanged();
                // SprinklerVisibility has no setter, so its binding refreshes only when this extra
                // notification names it.
                OnPropertyChanged(nameof(SprinklerVisibility));
            }
        }
    }


    /// <summary>
    /// Visible while sprinklers are renamed and collapsed otherwise, so dependent controls can bind
    /// to it directly.
    /// </summary>
    public Visibility SprinklerVisibility
    {
        get
        {
            return NodeGeneratorOptions.RenameSprinklers
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    public bool UseNodePrefix
    {
        get => NodeGeneratorOptions.UseNodePrefix;
        set
        {
            if (NodeGeneratorOptions.UseNodePrefix != value)
            {
                NodeGeneratorOptions.UseNodePrefix = value;
                OnPropertyChanged();
                // NodePrefixVisibility is notified too, because its value follows UseNodePrefix.
                OnPropertyChanged(nameof(NodePrefixVisibility));
            }
        }
    }

    public Visibility NodePrefixVisibility
    {
        get
        {
            return NodeGeneratorOptions.UseNodePrefix
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    public bool UseSprinklerNodeNumber
    {
        get => NodeGeneratorOptions.UseSprinklerNodeNumber;
        set
        {
            if (NodeGeneratorOptions.UseSprinklerNodeNumber != value)
            {
                NodeGeneratorOptions.UseSprinklerNodeNumber = value;
                OnPropertyChanged();
            }
        }
    }

    public bool ShareNodesBetweenDesignAreas
    {
        get => NodeGeneratorOptions.ShareNodesBetweenDesignAreas;
        set
        {
            if (NodeGeneratorOptions.ShareNodesBetweenDesignAreas != value)
            {
                NodeGeneratorOptions.ShareNodesBetweenDesignAreas = value;
                OnPropertyChanged();
            }
        }
    }

    public string UnusedNodePrefix
    {
        get => NodeGeneratorOptions.UnusedNodePrefix;
        set
        {
            if (NodeGeneratorOptions.UnusedNodePrefix != value)
            {
                NodeGeneratorOptions.UnusedNodePrefix = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this without
    /// arguments. The event is raised only when it has listeners.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
