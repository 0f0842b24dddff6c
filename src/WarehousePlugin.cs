using System;
using System.IO;
using BepInEx;
using ServersideQoL;

namespace BririVel
{
    /// <summary>
    /// The plug-in the mod loader starts. It binds the warehouse settings to the loader's config
    /// file and hands the warehouse processor to the host framework, which creates it, calls
    /// Initialize and runs Process on the signs.
    /// </summary>
    [BepInPlugin(Guid, "BririVel Plus", "1.1.0")]
    public sealed class WarehousePlugin : BaseUnityPlugin
    {
        public const string Guid = "BririVel.Plus";

        private void Awake()
        {
            new WarehouseConfig(Config, new ServersideQoL.Logger(Logger));
            ProcessorHost.Add<WarehouseProcessor>();
        }

        /// <summary>
        /// Copies source to destination when the destination is missing and the source exists.
        /// Returns whether it copied.
        /// </summary>
        internal static bool CopyIfMissing(string source, string destination)
        {
            if (File.Exists(destination) || !File.Exists(source)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
            File.Copy(source, destination);
            return true;
        }
    }
}
