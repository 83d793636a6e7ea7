/*
 * Models a user-defined pipe type: a name plus an observable list of PipeConfigurationData rows,
 * with change notification on the name.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace xUtiltiesLibrary.xPipeManager
{
    public class UserPipeType : INotifyPropertyChanged
    {
        /// <summary>
        /// Each instance, copies included, gets a fresh GUID. The copy constructor carries over
        /// neither GUID nor Viking.
        /// </summary>
        public Guid GUID = Guid.NewGuid();
        string name = "New Pipe Type";
        ObservableCollection<PipeConfigurationData> data = new ObservableCollection<PipeConfigurationData>();
        public UserPipeType()
        { }
        /// <summary>
        /// Each row is rebuilt through PipeConfigurationData's copy constructor rather than added
        /// as the same object, and " Copy" is appended to the name, e.g. "Main" becomes "Main
        /// Copy".
        /// </summary>
        public UserPipeType(UserPipeType pt)
        {
            name = pt.Name + " Copy";
            foreach(PipeConfigurationData p in pt.Data)
            {
                data.Add(new PipeConfigurationData(p));
            }
        }
        /// <summary>
        /// Neither constructor calls this. Each call appends two default rows, so calling it twice
        /// yields four.
        /// </summary>
        public void Init()
        {
            for(int i =0;i<2;i++)
            {
                data.Add(new PipeConfigurationData());
            }
        }
        #region Properties
        public string Name
        {
            get { return name; }
            set { name = value;OnPropertyChanged("Name"); }
        }
        public override string ToString()
        {
            return name;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// With no setter, the collection instance never changes, and row changes are announced by
        /// the collection itself rather than through PropertyChanged.
        /// </summary>
        public ObservableCollection<PipeConfigurationData> Data { get => data;}
        public bool Viking { get; internal set; }

        #endregion
        #region Methods
        public void AddData(PipeConfigurationData p)
        {
            data.Add(p);
        }
        #endregion

        /// <summary>
        /// Removes only the first row with a matching GUID and does nothing when none matches.
        /// </summary>
        internal void Delete(Guid guid)
        {
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i].GUID == guid)
                {
                    data.RemoveAt(i);
                    return;
                }
            }
        }
    }
}
