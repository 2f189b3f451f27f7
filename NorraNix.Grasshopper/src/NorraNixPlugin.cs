/*
 * Gives Grasshopper a fixed plugin GUID, also public as a static property, and no icon.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using NorraNix.Shared;
using Grasshopper.Kernel;
using Rhino;

namespace NorraNix
{
    /// <summary>
    /// Assembly information Grasshopper reads for this plugin; the text values come from
    /// NorraNixPluginInfo.
    /// </summary>
    public class NorraNixPlugin : GH_AssemblyInfo
    {
        /// <summary>
        /// A new Guid is built from the same literal on each read, so the value never changes.
        /// </summary>
        public static Guid PluginId => new Guid("c97cc92c-89c2-4116-acbf-1bc70d35d066");

        [SuppressMessage("Usage", "CA2243:Attribute string literals should parse correctly", Justification = "<Pending>")]
        public override Guid Id => PluginId;

        public override string Name => NorraNixPluginInfo.PluginName;
        /// <summary>
        /// Returning null means no plugin icon is supplied.
        /// </summary>
        public override Bitmap Icon => null;
        public override string Description => NorraNixPluginInfo.PluginDescription;
        public override string AuthorName => NorraNixPluginInfo.PluginAuthorName;
        public override string AuthorContact => NorraNixPluginInfo.PluginAuthorContact;
        public override string Version => NorraNixPluginInfo.PluginVersion;
    }
}
