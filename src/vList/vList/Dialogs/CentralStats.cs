/*
 * Holds the stats for one project and the email it came from, notifies a WPF UI of changes, and
 * exports itself as JSON. Each setter stores a value and raises PropertyChanged only when the
 * value differs. It also raises the event for the computed properties built from the same field.
 * sendCentral serializes the public fields and properties, except the one marked JsonIgnore, to
 * indented JSON. It writes that JSON as central.json beside the project file and posts it to a
 * configured URL. It returns 1 when the reply reports a failed validation and 0 otherwise.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Net;
using System.Windows;

namespace vList.Dialogs
{
    public class CentralStats : INotifyPropertyChanged
    {
        /// <summary>
        /// Null means no received date is known, and both computed date strings then return an
        /// empty string.
        /// </summary>
        private DateTime? _dtEmailReceivedDate;
        private string _emailSubject;
        private string _emailSenderName;
        private string _emailSenderAddress;
        private DateTime _projectCreatedAt;
        private bool _emailDraggedFromOutlook = false;
        private bool _emailReceivedDateManuallyChanged = false;
        public bool CentralReview = false;
        
        // Computed property for SentToE1DateTime
        public string SentToE1DateTime
        {
            get { 
                // Each read takes the current clock, so the serialized value is the moment
                // sendCentral runs. The Z is copied literally after the conversion to UTC, so
                // 14:30 local time at UTC-5 gives T19:30:00Z.
                var utcNow = DateTimeOffset.Now.ToUniversalTime();
                return utcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"); 
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call lets notifications be raised safely when nothing is bound.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _projectGid;
        public string ProjectGid
        {
            get => _projectGid;
            set
            {
                if (_projectGid != value)
                {
                    _projectGid = value;
                    OnPropertyChanged(nameof(ProjectGid));
                }
            }
        }

        private int _jobPriority = 2; // Default to Normal priority
        public int JobPriority
        {
            get => _jobPriority;
            set
            {
                if (_jobPriority != value)
                {
                    _jobPriority = value;
                    OnPropertyChanged(nameof(JobPriority));
                    // The description is derived from _jobPriority, so bound views need a second
                    // notification to refresh it.
                    OnPropertyChanged(nameof(JobPriorityDescription));
                }
            }
        }

        // Computed property for description
        public string JobPriorityDescription
        {
            get 
            { 
                // Any value outside 1 to 3, such as 0 or 4, is shown as Normal, the same as the
                // default 2.
                switch (_jobPriority)
                {
                    case 1: return "Rush";
                    case 2: return "Normal";
                    case 3: return "Low";
                    default: return "Normal";
                }
            }
        }

        private int _delayCode;
        public int DelayCode
        {
            get => _delayCode;
            set
            {
                if (_delayCode != value)
                {
                    _delayCode = value;
                    OnPropertyChanged(nameof(DelayCode));
                }
            }
        }

        private string _delayDescription = "No Delay";
        public string DelayDescription
        {
            get => _delayDescription;
            set
            {
                if (_delayDescription != value)
                {
                    _delayDescription = value;
                    OnPropertyChanged(nameof(DelayDescription));
                }
            }
        }

        /// <summary>
        /// Tracks if user confirmed using detected(or not) email data
        /// </summary>
        public bool EmailDraggedFromOutlook
        {
            get => _emailDraggedFromOutlook;
            set
            {
                if (_emailDraggedFromOutlook != value)
                {
                    _emailDraggedFromOutlook = value;
                    OnPropertyChanged(nameof(EmailDraggedFromOutlook));
                }
            }
        }

        /// <summary>
        /// Tracks if is the email received date is manually changed
        /// </summary>
        public bool EmailReceivedDateManuallyChanged
        {
            get => _emailReceivedDateManuallyChanged;
            set
            {
                if (_emailReceivedDateManuallyChanged != value)
                {
                    _emailReceivedDateManuallyChanged = value;
                    OnPropertyChanged(nameof(EmailReceivedDateManuallyChanged));
                }
            }
        }

        public DateTime ProjectCreatedAtUTC
        {
            get => _projectCreatedAt;
            set
            {
                if (_projectCreatedAt != value)
                {
                    _projectCreatedAt = value;
                    OnPropertyChanged(nameof(ProjectCreatedAtUTC));
                    // The local string is derived from the same field, so it is refreshed
                    // alongside.
                    OnPropertyChanged(nameof(ProjectCreatedAtLocal));
                }
            }
        }

        // Computed property for UI binding
        public string ProjectCreatedAtLocal
        {
            // DateTime.ToLocalTime treats a value of Unspecified kind as UTC, so the stored value
            // is read as UTC here.
            get => _projectCreatedAt.ToLocalTime().ToString("MM/dd/yyyy h:mm tt");
        }

        /// <summary>
        /// The raw DateTime stays out of the JSON, and the two string forms below are exported in
        /// its place.
        /// </summary>
        [JsonIgnore] // Prevents serialization and Newtonsoft.Json won't deserialize it either
        public DateTime? dtEmailReceivedDate
        {
            get => _dtEmailReceivedDate;
            set 
            { 
                if (_dtEmailReceivedDate != value)
                {
                    _dtEmailReceivedDate = value;
                    OnPropertyChanged(nameof(dtEmailReceivedDate));
                    OnPropertyChanged(nameof(EmailReceivedDateLocal));
                    OnPropertyChanged(nameof(EmailReceivedDateUtc));
                }
            }
        }

        // Computed property for JSON export
        public string EmailReceivedDateUtc
        {
            // No conversion is done, so the literal Z is only accurate when the stored date is
            // already UTC.
            get => _dtEmailReceivedDate?.ToString("yyyy-MM-ddTHH:mm:ssZ") ?? string.Empty;
        }

        // Computed property for UI binding
        public string EmailReceivedDateLocal
        {
            get => _dtEmailReceivedDate?.ToLocalTime().ToString("MM/dd/yyyy h:mm tt") ?? string.Empty;
        }

        public string EmailSubject
        {
            get => _emailSubject;
            set 
            { 
                if (_emailSubject != value)
                {
                    // Longer subjects keep only their first 50 characters, so an 80-character
                    // subject is stored as 50. Null is stored as given.
                    _emailSubject = (value != null && value.Length > 50) ? value.Substring(0, 50) : value;
                    OnPropertyChanged(nameof(EmailSubject));
                }
            }
        }

        public string EmailSenderName
        {
            get => _emailSenderName;
            set 
            { 
                if (_emailSenderName != value)
                {
                    _emailSenderName = value;
                    OnPropertyChanged(nameof(EmailSenderName));
                }
            }
        }

        public string EmailSenderAddress
        {
            get => _emailSenderAddress;
            set 
            { 
                if (_emailSenderAddress != value)
                {
                    _emailSenderAddress = value;
                    OnPropertyChanged(nameof(EmailSenderAddress));
                }
            }
        }

        //These are the files property which are not binded to UI
        public string ProjectSource;
        /// <summary>
        /// These plain fields raise no notifications, but Newtonsoft.Json serializes public fields
        /// by default, so they still reach the export.
        /// </summary>
        public String ProjectName;
        public String ProjectNumber;
        public Int64 WeldLines;
        public Int64 ThreadLines;
        public Int64 HangerLines;
        public Int64 LooseParts;
        public Int64 ISPDropLines;

        public string StatsType = "Central";
        /// <summary>
        /// The name is read once, when the object is constructed, not when it is sent.
        /// </summary>
        public string UserName = System.Environment.UserName;
  
        public string BranchName = "Central";
        public string BranchGid = "Central";

        /// <summary>
        /// projFullPath must name a file, because central.json goes into that file's directory and
        /// is overwritten on every call. The method returns 1 for a reported validation failure and
        /// 0 otherwise. Any other exception is logged and rethrown.
        /// </summary>
        internal int sendCentral(string projFullPath)
        {
            try
            {
                // This applies the same 50-character limit as the setter before serializing.
                if(!string.IsNullOrEmpty(EmailSubject) && EmailSubject.Length > 50)
                    EmailSubject = EmailSubject.Substring(0, 50);

                // Serializing this object also evaluates the computed getters, so
                // SentToE1DateTime, the priority description and both date strings appear in the
                // JSON.
                string serializedString = JsonConvert.SerializeObject(this, Formatting.Indented);

                // Save the serialized string to a local file in the project's folder
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(projFullPath);
                // The local copy is written before the post, so it exists even if the network call
                // throws.
                System.IO.File.WriteAllText(System.IO.Path.Combine(fileInfo.DirectoryName, "central.json"), serializedString);

                HttpStatusCode httpStatusCode;
                // The status code is never inspected, so success or failure is judged from the
                // response body alone.
                var response = BelsaVia.Network.Network.post(configNameSpace.configCommon.CSRStatsURL, serializedString, out httpStatusCode, false);
                if (!string.IsNullOrEmpty(response))
                {
                    try
                    {
                        var errorResponse = JsonConvert.DeserializeObject<ValidationErrorResponse>(response);
                        // Only a message containing "failed", in any letter case, counts as an
                        // error. Any other body falls through and the method returns 0.
                        if (errorResponse != null && errorResponse.message != null && errorResponse.message.ToLower().Contains("failed"))
                        {
                            // The text is the message and a blank line, then each field key on its
                            // own line with its errors indented. For example, {"ProjectNumber":
                            // ["required"]} becomes "ProjectNumber:" followed by "  - required".
                            string errorMessage = errorResponse.message + System.Environment.NewLine + System.Environment.NewLine;

                            if (errorResponse.errors != null && errorResponse.errors.Count > 0)
                            {
                                foreach (var kvp in errorResponse.errors)
                                {
                                    errorMessage += kvp.Key + ":" + System.Environment.NewLine;
                                    foreach (var err in kvp.Value)
                                    {
                                        errorMessage += "  - " + err + System.Environment.NewLine;
                                    }
                                }
                            }

                            MessageBox.Show(errorMessage, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A body that is not in the error shape is only logged as a warning, and
                        // the method still returns 0.
                        BelsaVia.log.warn(BelsaVia.log.eApp.CSR, $"Failed to deserialize error response: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer handler also catches failures of the file write and the post. It logs
                // them and rethrows the original exception to the caller.
                BelsaVia.log.fatal(BelsaVia.log.eApp.CSR, $"Failed to send CSR Central stats: {ex.Message}", true);
                throw;
            }
            return 0;
        }
    }
}
