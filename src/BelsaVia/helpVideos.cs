/*
 * Downloads each project's help-video list once as JSON and caches it in videoList by project
 * name. Callers can then look up the video tied to a numeric error code.
 */
using BelsaVia.Network;
using configNameSpace;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace BelsaVia
{
    public static class HelpVideos
    {
        public class Video
        {
            public long error { get; set; }
            public string video { get; set; }
            public string language { get; set; }
            public string title { get; set; }
        }

        public static Dictionary<string, List<Video>> videoList { get; set; } = new();

        public static List<Video> getList(string projName)
        {
            if (!videoList.Keys.Contains(projName))
            {
                // The empty list is stored before the request. A blank response or an empty array
                // is therefore cached too, and the endpoint is not asked again for that project.
                videoList[projName] = new List<Video>();
                string response = http.get(configCommon.DigitalSolutionsVideos + projName);
                if (!string.IsNullOrEmpty(response))
                {
                     var videos = JsonConvert.DeserializeObject<List<Video>>(response);
                    if(videos.Count > 0)
                    {
                        videoList[projName] = videos;
                    }
                }
            }
            return videoList[projName];
        }
        public static Video? getVideo(string projName, long num)
        {
            // Returns null when no video has a matching error value, including when the list is
            // empty.
            return getList(projName).FirstOrDefault(c => c.error == num);
        }
    }
}
