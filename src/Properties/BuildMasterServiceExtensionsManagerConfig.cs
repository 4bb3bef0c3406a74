/*
 * Supplies the extensions manager host with two paths: the configured extensions folder, and a
 * temporary folder under the core working directory.
 */
using System.IO;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Configurations;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Properties
{
    internal sealed class BuildMasterServiceExtensionsManagerConfig : IExtensionsManagerHost
    {
        public string ExtensionsPath => BuildMasterConfig.Extensions.ExtensionsPath;
        /// <summary>
        /// Recomputed on each read; for example, a base working directory of C:\Work gives
        /// C:\Work\ExtTemp.
        /// </summary>
        public string ExtensionsTempPath => Path.Combine(BuildMaster.Configuration.CoreConfig.BaseWorkingDirectory, "ExtTemp");
    }
}
