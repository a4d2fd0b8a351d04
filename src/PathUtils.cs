using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Configuration;

namespace Telrovik.Utils
{
    public static class PathUtils
    {
        /// <summary>
        ///     Ermittelt das physikalische Anwendungsverzeichnis. Im ASP.Net-Environment wird <see cref="HttpRuntime.BinDirectory"/> verwendet,
        ///     ansonsten das Verzeichnis der aktuell ausgeführten Assembly.
        /// </summary>
        public static string BinDirectory
        {
            get
            {
                // AppDomainId is set only inside an ASP.NET runtime.
                if (HttpRuntime.AppDomainId != null)
                    return HttpRuntime.BinDirectory;
                // GetCallingAssembly refers to the assembly of the code calling this getter.
                return Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            }
        }

        /// <summary>
        ///     Ermittelt das physikalische AppData-Verzeichnis. Im ASP.Net-Environment wird ein Verzeichnis "<c>App_Data</c>" im
        ///     Anwendungsverzeichnis verwendet,
        ///     ansonsten das Verzeichnis der lokalen Benutzerkonfiguration, das bei Bedarf angelegt wird.
        /// </summary>
        public static string AppDataDirectory
        {
            get
            {
                if (HostingEnvironment.IsHosted)
                    return Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "App_Data");

                // This is the folder of the per-user local user.config file.
                var appDataDirectory = Path.GetDirectoryName(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath);
                if (!Directory.Exists(appDataDirectory))
                    Directory.CreateDirectory(appDataDirectory);

                return appDataDirectory;
            }
        }
    }
}
