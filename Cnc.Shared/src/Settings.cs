/*
 * Holds user settings read and written through a DataContract serializer. Layer names, tool sizes,
 * the debug flag, the log folder and a Rhino Compute address are data members, while fixed names
 * and paths are static. SetDefaultValues runs before deserialization fills in values, so any
 * member missing from the stored data keeps its default.
 */
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using Rhino;

namespace Cnc.Shared
{
    [DataContract]
    public class Settings
    {
        public static int DefaultValue = -1;
        # region Files
        [IgnoreDataMember]
        public static string SettingsFileName = "settings.json";
        # endregion

        # region Layers
        [IgnoreDataMember]
        public static string DebugParentLayerName = "Debug";
        # endregion

        # region Access Keys
        [IgnoreDataMember]
        public static string UserAccessKeyHeaderName = "User-Access-Key";
        # endregion

        # region Folders
        [IgnoreDataMember]
        public static string CncAppDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cnc2p5d"
            );
        # endregion

        # region Logs
        [IgnoreDataMember]
        public static string CncAppDataLogsFolder => Path.Combine(Settings.CncAppDataFolder, "Logs");
        [DataMember(IsRequired = false)]
        public virtual string LogDirectory { get; set; }
        # endregion

        # region Debugging
        [DataMember(IsRequired = false)]
        public virtual bool IsDebug { get; set; }
        # endregion
        [DataMember(IsRequired = false)]
        public virtual string LayerProfileOutsideName { get; set; }
        [DataMember(IsRequired = false)]
        public virtual string LayerProfileInsideName { get; set; }
        [DataMember(IsRequired = false)]
        public virtual string Layer3DName { get; set; }
        [DataMember(IsRequired = false)]
        public virtual double DovetailBottomRadius { get; set; }
        [DataMember(IsRequired = false)]
        public virtual double StraightBitDiameter { get; set; }
        [DataMember(IsRequired = false)]
        public virtual string RhinoComputeUrl { get; set; }
        /// <summary>
        /// Sets the default values for settings.
        /// </summary>
        public void SetDefaultValues()
        {
            LayerProfileOutsideName = "Profile Outside";
            LayerProfileInsideName = "Profile Inside";
            Layer3DName = "3D";
            DovetailBottomRadius = 7.35;
            StraightBitDiameter = 6.35;
            // IsDebug and RhinoComputeUrl get no default here, so they stay false and null unless
            // they are stored.
            LogDirectory = CncAppDataLogsFolder;
        }

        /// <summary>
        /// Executes before the object is deserialized, setting the default values.
        /// </summary>
        /// <param name="context">The streaming context (SerializationContext).</param>
        [OnDeserializing]
        protected void OnDeserializing(StreamingContext context)
        {
            // DataContract deserialization does not run constructors, so this hook is where
            // defaults are set. Values read afterwards overwrite them.
            this.SetDefaultValues();
        }

    }
}
