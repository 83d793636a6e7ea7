/*
 * Builds usage-tracking events and posts them as JSON to the configured tracking URL. Each
 * constructor calls TrackingActual, which fills the public properties and serializes the whole
 * object once per event. The first event in the process also sends a batch of environment events:
 * UI language, OS language, assembly version, framework and market. A static flag shared by all
 * instances guards that batch. Posting goes through Network.postAsync, and no result is awaited
 * here.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Reflection;
using configNameSpace;


namespace BelsaVia.Network
{
    public class Tracking
    {
        /// <summary>
        /// Set after the first-event batch so that the batch goes out once per process. Because it
        /// is static, it is shared by every instance.
        /// </summary>
        private static bool sentFirst;

        /// <summary>
        /// Every public property is serialized into each posted JSON body, so renaming one changes
        /// the payload field names.
        /// </summary>
        public string machineName { get; set; }
        public string OS { get; set; }
        public string UID { get; set; }
        public string RGUID { get; set; }
        public string URole { get; set; }
        public string eventApplication { get; set; }

        public string eventSource { get; set; }
        public string eventDesc { get; set; }
        public string eventText { get; set; }

        /// <summary>
        /// Takes units from the global metric setting and always adds a unit suffix to the source.
        /// </summary>
        public Tracking(
            string app,
            string source,
            string eventDesc,
            string eventText = "",
            string rguid = ""
        )
        {
            this.TrackingActual(app, source, eventDesc, eventText, rguid, ConvertMetricImperial.isMetric);
        }

        /// <summary>
        /// Lets the caller choose metric or imperial; the unit suffix is always added.
        /// </summary>
        public Tracking(
            string app,
            string source,
            string eventDesc,
            string eventText,
            string rguid,
            bool isMetric
        )
        {
            this.TrackingActual(app, source, eventDesc, eventText, rguid, isMetric);
        }

        /// <summary>
        /// C# prefers an overload that needs no defaults filled in, so five string arguments select
        /// the first constructor. This one runs only when reportUnits is passed. Because isMetric
        /// is false, any suffix it adds is "-I".
        /// </summary>
        public Tracking(
            string app,
            string source,
            string eventDesc,
            string eventText,
            string rguid,
            string reportUnits = ""  // leave blank ("") to cause report units because then is metric/Imperial important
        )
        {
            this.TrackingActual(app, source, eventDesc, eventText, rguid, false, reportUnits == "");
        }

 
        private void TrackingActual(
            string app,
            string source,
            string eventDesc,
            string eventText,
            string rguid,
            bool isMetric,
            bool reportMetricImperial = true
        )
        {
            // Builds on machines whose name contains "BUILD" send nothing. The check is
            // case-sensitive, so a name like "build01" is still tracked.
            if (Environment.MachineName.Contains("BUILD"))
                return;

            // A source of exactly "R" gets the year appended; for example, a year of 2024 gives
            // "R2024".
            if (source == "R")
                source += configCommon.revitYear;

            // The machine name is sent only in the form Crypt.enCrypt returns.
            this.machineName = Crypt.enCrypt(Environment.MachineName);
            // For example, "Windows 10 Pro" becomes "WIN 10 Pro".
            // Only Windows has a registry; elsewhere the runtime names the system.
            this.OS = (OperatingSystem.IsWindows() ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "").ToString() : System.Runtime.InteropServices.RuntimeInformation.OSDescription)?.Replace("Windows", "WIN") ?? "";
            this.UID = configCommon.userId;
            this.RGUID = rguid;
            this.URole = configCommon.userRole;
            string url = configCommon.DigitalSolutionsTrackingURL;

            string jsonstr;

            // The batch reuses this object. Each block overwrites the four event fields and
            // serializes them before the next block changes them, so each step must stay in this
            // order.
            if (!sentFirst)
            {
                this.eventApplication = "RevitLanguage";
                this.eventSource = source;
                this.eventDesc = configCommon.revitUILanguage;
                this.eventText = configCommon.revitDisplayUnit;
                // An empty UI language skips only this event; the other four batch events still go
                // out.
                if (configCommon.revitUILanguage != "")
                {
                    string json = JsonConvert.SerializeObject(this);
                    Network.postAsync(url, json);
                }

                var cultInfo = System.Globalization.CultureInfo.InstalledUICulture;
                this.eventApplication = "OSLanguage";
                this.eventSource = source;
                this.eventDesc = cultInfo.DisplayName;
                this.eventText = cultInfo.Name;
                jsonstr = JsonConvert.SerializeObject(this);
                Network.postAsync(url, jsonstr);

                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                this.eventApplication = "Version";
                this.eventSource = source;
                this.eventDesc = version;
                this.eventText = version;
                jsonstr = JsonConvert.SerializeObject(this);
                Network.postAsync(url, jsonstr);

                version = ".netCore";
                this.eventApplication = "Framework";
                this.eventSource = source;
                this.eventDesc = version;
                this.eventText = version;
                jsonstr = JsonConvert.SerializeObject(this);
                Network.postAsync(url, jsonstr);

                this.eventApplication = "vDesign";
                this.eventSource = source;
                this.eventDesc = "Market";
                this.eventText = configCommon.dMarketComponentK[configCommon.Market];
                jsonstr = JsonConvert.SerializeObject(this);
                Network.postAsync(url, jsonstr);
                // This is set only after all five posts have started. If any step above throws,
                // the flag stays false and the next event retries the whole batch.
                sentFirst = true;
            }

            // The unit suffix comes after any year suffix; for example, "R2024" with metric
            // becomes "R2024-M". The batch events above were sent without it.
            if (reportMetricImperial)
                source += isMetric ? "-M" : "-I";

            // The requested event is always posted last and replaces the batch values still held
            // in the properties.
            this.eventApplication = app;
            this.eventSource = source;
            this.eventDesc = eventDesc;
            this.eventText = eventText;
            jsonstr = JsonConvert.SerializeObject(this);
            Network.postAsync(url, jsonstr);
        }
    }
}
