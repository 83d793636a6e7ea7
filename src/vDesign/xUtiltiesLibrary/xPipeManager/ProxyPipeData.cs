/*
 * Exposes the static PipeData state to WPF bindings as an INotifyPropertyChanged object. Names
 * raised by PipeData.Changed are passed on as PropertyChanged, so views bound here refresh the
 * selection, its name, its rows and the flags whenever PipeData changes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace xUtiltiesLibrary.xPipeManager
{
    public class ProxyPipeData : INotifyPropertyChanged
    {
        private readonly PipeData.PipeDataChangedDelegate handler;

        public ProxyPipeData()
        {
            // Subscribes to a static event through a weak reference, so the event does not keep
            // this instance alive and the finalizer below can unsubscribe it.
            var weak = new System.WeakReference<ProxyPipeData>(this);
            // Once the proxy is collected, the handler does nothing until the finalizer removes
            // it.
            handler = field => { if (weak.TryGetTarget(out var proxy)) proxy.PipeData_Changed(field); };
            PipeData.Changed += handler;
        }

        ~ProxyPipeData()
        {
            PipeData.Changed -= handler;
        }

        private void PipeData_Changed(string field)
        {
            OnPropertyChanged(field);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Also called with the names PipeData raises, which match this class's property names, so
        /// one event refreshes the right binding.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public Visibility CanDeletePipe =>
            ((PipeData.PipeTypeData != null && PipeData.PipeTypeData.Viking == false)) ?
            Visibility.Visible : Visibility.Collapsed;

        public bool IsMetric
        {
            get { return StaticPipeOptions.UseMetric; }
            set
            {
                // UseMetric is static, so every view shares the mode. Raising "Data" rebuilds the
                // rows so their size columns show the labels of the new mode.
                StaticPipeOptions.UseMetric = value;
                OnPropertyChanged("IsMetric");
                OnPropertyChanged("Data");
            }
        }

        public Dictionary<bool, string> MetricOptions => StaticPipeOptions.MetricOptions;

        public string Name
        {
            get => PipeData.Name;
            set => PipeData.Name = value;
        }

        public ObservableCollection<PipeConfiguration> Data => PipeData.Data;
        public ObservableCollection<UserPipeType> PipeTypes => PipeData.PipeTypes;

        public ObservableCollection<UserPipeType> VikingPipeTypes => PipeData.VikingPipeTypes;

        public UserPipeType SelectedPipeType
        {
            get => PipeData.PipeTypeData;
            set { PipeData.PipeTypeData = value; }
        }

        /// <summary>
        /// True only for a selected non-Viking type. CanDeletePipe makes the same test but returns
        /// a Visibility.
        /// </summary>
        public bool ValidPipeType => PipeData.PipeTypeData != null && PipeData.PipeTypeData.Viking == false;
        public bool CanCreatePipeType => PipeData.PipeTypeData != null;
        public void Add() { }

    }
}
