/*
 * Loads a list of featured categories into an observable collection that the UI can bind to, and
 * does so only once. getHighlighted fetches JSON on a worker task and deserializes it into
 * CYNOTORHighlighted items. For each item it caches the category image as a local PNG and copies
 * the category name onto the item. It then adds the items to the collection on the given
 * dispatcher's thread. CYNOTORCategory and CYNOTORHighlighted mirror the JSON shape, except png
 * and name, which are filled in locally.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.IO;
using BelsaVia.Network;
using System.Threading.Tasks;

namespace BelsaVia.CYNOTOR
{
    public class Highlighted
    {
        /// <summary>
        /// Items are only appended inside dispatcher.Invoke, so controls bound to this collection
        /// see changes on their own thread.
        /// </summary>
        public ObservableCollection<CYNOTORHighlighted> highlighted = new ObservableCollection<CYNOTORHighlighted>();

        /// <summary>
        /// This method is async void, so callers cannot await it, and failures show up only through
        /// the log calls. Once the collection holds any items, later calls return immediately
        /// without fetching again.
        /// </summary>
        public async void getHighlighted(Dispatcher dispatcher)
        {
            if (highlighted.Count > 0)
            {
                return;
            }

            try
            {
            // Any exception thrown inside the task, including one from deserialization or the
            // image download, is rethrown at this await and handled by the catch below.
            await Task.Run(() =>
            {
                string response = http.get("https://catalog.example/featured");

                // On an empty or null response the task logs and ends, and the collection stays
                // empty, so a later call will try the fetch again.
                if (response == null || response == "")
                {
                    log.fatal(log.eApp.vList, "CYNOTOR Featured is unavailable? ", true);
                    return;
                }
                ObservableCollection<CYNOTORHighlighted> tempHighlighted = JsonConvert.DeserializeObject<ObservableCollection<CYNOTORHighlighted>>(response);

                string sImageFolderPath = configNameSpace.configCommon.ImagesDownloadedCYNOTOR();

                foreach (CYNOTORHighlighted hl in tempHighlighted)
                {
                    // The cached image path is keyed by category id, so id 42 gives <image
                    // folder>\42.png. An existing file is reused rather than downloaded again.
                    string putAt = sImageFolderPath + "\\" + hl.category_id.ToString() + ".png";
                    hl.png = putAt;
                    
                    if (!File.Exists(putAt))
                    {
                        http.getFile(hl.category.img, putAt); // cache
                    }
                    hl.name = hl.category.name;
                }

                // All items are prepared on the worker thread first, then added in a single
                // Invoke, so the collection never changes off the UI thread.
                dispatcher.Invoke(() =>
                {
                    foreach (CYNOTORHighlighted hl in tempHighlighted)
                    {
                        highlighted.Add(hl);
                    }
                });

            });
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "CYNOTOR Featured is unavailable? " + ex.Message, true);
            }
        }


        public class CYNOTORCategory
        {
            public long id { get; set; }
            public string name { get; set; }
            public string img { get; set; }
            public string path { get; set; }
        }

        public class CYNOTORHighlighted
        {
            public long category_id { get; set; }
            public long sort { get; set; }
            public CYNOTORCategory category { get; set; }
            public string png { get; set; }
            public string name { get; set; }
        }


    }
}
