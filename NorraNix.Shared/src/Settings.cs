/*
 * Extends the shared settings with a user access key and a tracking-consent flag, kept under a
 * NorraNix folder in the user's application-data directory, with logs in its Logs subfolder.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace NorraNix.Shared
{
    [DataContract]
    public class Settings : Cnc.Shared.Settings
    {
        [IgnoreDataMember] // not a property we want to serialize
        public static string NorraNixAppDataFolder => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NorraNix");
        [IgnoreDataMember]
        public static string NorraNixAppDataLogsFolder => System.IO.Path.Combine(NorraNixAppDataFolder, "Logs");
        [DataMember(IsRequired = false)]
        public Guid UserAccessKey { get; set; }

        /// <summary>
        /// The data-contract serializer skips constructors and property initializers, so defaults
        /// are set here before members are read; a LogDirectory present in the JSON then replaces
        /// the one assigned here.
        /// </summary>
        [OnDeserializing]
        protected void OnDeserializing(StreamingContext context)
        {
            this.SetDefaultValues();
            LogDirectory = NorraNixAppDataLogsFolder;
        }
        [DataMember(IsRequired =false)]
        public override string LogDirectory { get; set; } = NorraNixAppDataLogsFolder;
        
        [DataMember(IsRequired = false)]
        public bool TrackingConsent { get; set; } = true;
    }
}
