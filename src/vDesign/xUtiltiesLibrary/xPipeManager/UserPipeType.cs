/*
 * A user-defined pipe type that the UI can bind to and edit: a name plus an observable list of
 * configuration rows. Each instance gets its own random GUID when it is built, copies included.
 * PropertyChanged is raised when the name changes, while changes to the row list reach the UI
 * through the ObservableCollection itself.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System;
using System.Runtime.CompilerServices;

namespace xUtiltiesLibrary.xPipeManager {

    public class UserPipeType : INotifyPropertyChanged {

        /// <summary>
        /// A copy also gets a fresh value from this initializer, so it never shares the source's
        /// GUID.
        /// </summary>
        public Guid GUID = System.Guid.NewGuid();//used for copying - guarantees uniqueness
        private string name = "New Pipe Type";//obvioulsy a place holder

        private ObservableCollection<PipeConfigurationData> data = new ObservableCollection<PipeConfigurationData>();

        public UserPipeType() { }


        /// <summary>
        /// Create a copy from the received pipe type
        /// </summary>
        public UserPipeType (UserPipeType pt) {

            // The copy takes the source name plus " Copy" and a new PipeConfigurationData built
            // from each source row. The Viking flag is not carried over.
            name = pt.Name + " Copy";
            foreach (PipeConfigurationData d in pt.Data)
                data.Add(new PipeConfigurationData(d));

        }


        /// <summary>
        /// Appends two default rows each time it is called. A second call leaves four rows.
        /// </summary>
        public void Init() {

            for (int i = 0; i < 2; i++)
                data.Add(new PipeConfigurationData());


        }


        public string Name {
            get { return name; }
            set {

                name = value;
                OnPropertyChanged();
            }
        }

        public override string ToString() {
            return name;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so the Name setter raises "Name".
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string name = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// This exposes the live collection, so callers who add or remove through it change this
        /// pipe type directly.
        /// </summary>
        public ObservableCollection<PipeConfigurationData> Data => data;

        public bool Viking { get; internal set; }

        public void AddData (PipeConfigurationData p) {

            data.Add(p);
        }


        /// <summary>
        /// Removes only the first row whose GUID matches. An unknown GUID leaves the list
        /// unchanged.
        /// </summary>
        internal void Delete(Guid guid) {


            for (int i = 0; i < data.Count; i++) {

                if (data[i].GUID == guid) {

                    data.RemoveAt(i);

                    return;

                }



            }


        }
    }


}
