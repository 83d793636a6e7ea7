using System.Collections.Generic;

using Newtonsoft.Json;
using configNameSpace;

namespace BelsaVia.Network
{
    public class NewsResponse
    {
        public string description { get; set; }

        public string title { get; set; }
        public string date  { get; set; }
        public string url   { get; set; }
    }

    public static class News
    {
        public static List<NewsResponse> getNews()
        {
            var body         = http.get("https://api.vendor.example/news/get");
            if (body is null) return null;
            return JsonConvert.DeserializeObject<List<NewsResponse>>(body);
        }
    }
}
