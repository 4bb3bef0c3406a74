/*
 * Hosts two Windows services and a console tool in one executable. Main passes the /s and /sws
 * switches to the service control manager for the main service or the web server. Any other
 * arguments go to RunConsoleApplication from the base class, with GetActions supplying the named
 * actions and their arguments. The install actions register this same executable with one of those
 * switches, so an installed service comes back through Main. The other actions run the services
 * interactively, manage HTTP.SYS URL reservations, set service permissions, create legacy artifact
 * links and restore the administrator account.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web.Security.UserDirectories;
using Privobex.ConsoleUtilities;
using Privobex.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web.Server;
using Privobex.WindowsServices;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    public sealed class Program : ConsoleApplicationBase
    {
        /// <summary>
        /// The switches are checked first because the installed command line carries exactly one of
        /// them. ServiceBase.Run blocks until the service stops, so 0 is returned only then.
        /// </summary>
        public static int Main(string[] args)
        {
            if (Array.IndexOf(args, "/s") >= 0)
            {
                ServiceBase.Run(BuildMasterService.Instance.GetWindowsService());
                return 0;
            }

            if (Array.IndexOf(args, "/sws") >= 0)
            {
                ServiceBase.Run(BuildMasterWebServer.Instance.GetWindowsService());
                return 0;
            }

            return RunConsoleApplication<Program>(args);
        }

        /// <summary>
        /// Handlers take no parameters and read their inputs through Args by the names declared
        /// here, so each name must match between declaration and handler. ReserveUrls declares an
        /// empty default for User, which its handler replaces.
        /// </summary>
        protected override ConsoleAction[] GetActions()
        {
            return new[]
            {
                new ConsoleAction("Install", "Installs the BuildMaster service.", this.InstallService, new ConsoleArgument("User", "User name of the service account", "LocalSystem", isRequired: false), new ConsoleArgument("Password", "Password of the service account", isRequired: false)),
                new ConsoleAction("InstallWeb", "Installs the BuildMaster web server service.", InstallWebServerService, new ConsoleArgument("User", "User name of the service account", "LocalSystem", isRequired: false), new ConsoleArgument("Password", "Password of the service account", isRequired: false)),
                new ConsoleAction("Uninstall", "Uninstalls the BuildMaster service",UninstallService),
                new ConsoleAction("UninstallWeb", "Uninstalls the BuildMaster web server service.", UninstallWebServerService),
                new ConsoleAction("Run", "Runs the BuildMaster service and web server interactively", RunInteractively),
                new ConsoleAction("ListReservations", "Displays the URL reservations in the system.", ListReservations),
                new ConsoleAction("ReserveUrls", "Reserves one or more URLs with HTTP.SYS.", ReserveUrls, new ConsoleArgument("Urls", "URLs to reserve.", isRequired: true), new ConsoleArgument("User", "User account of the URL reservations.", string.Empty, isRequired: false)),
                new ConsoleAction("DeleteReservations", "Deletes one or more URL reservation.", DeleteReservations, new ConsoleArgument("Urls", "URL reservations to delete.", isRequired: true)),
                new ConsoleAction("AllowServiceControl", "Adds privileges needed to control the BuildMaster service to a user account.", EnsureServiceControl, new ConsoleArgument("User", "User name to grant privileges to.", isRequired: true)),
                new ConsoleAction("CreateLegacyArtifactLinks", "Writes symbolic links in the old path style for all artifacts that use the new path style (v5.4+). This requires administrator privileges.", CreateArtifactLinks),
                new ConsoleAction("ResetAdminPassword", "Resets to built-in Admin account.", ResetAdminPassword),
            };
        }

        protected override ConsoleArgument[] GetArguments()
        {
            return new ConsoleArgument[0];
        }

        /// <summary>
        /// Registers a service whose command line is the quoted assembly path followed by args,
        /// then sets delayed start and a restart 30 seconds after a failure. For example, args "/s"
        /// with the assembly at C:\App\Service.exe gives the quoted path followed by /s, which
        /// leads back into Main's /s branch. Any exception is printed and returns -1.
        /// </summary>
        private static int InstallService(string serviceName, string friendlyName, string serviceDescription, string user, string password, string args)
        {
            Console.WriteLine("Installing {0} service... ", serviceName);
            try
            {
                using (var service = WindowsService.CreateService(
                    serviceName,
                    friendlyName,
                    string.Format("\"{0}\" " + args, Assembly.GetExecutingAssembly().Location),
                    user,
                    password
                ))
                {
                    service.Description = serviceDescription;
                    service.DelayedStart = true;
                    service.FailureActions = new ServiceFailureActions(null, new[] { new ServiceControllerAction(ServiceControllerActionType.Restart, TimeSpan.FromSeconds(30)) });
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Unable to install service: {0}", ex.Message);
                return -1;
            }
            Console.WriteLine("Service installed.");

            return 0;
        }
        /// <summary>
        /// Stopping and deleting are separate steps that each catch and print their own errors. A
        /// failed or timed-out stop, waited on for up to 30 seconds, still leads to a deletion
        /// attempt, and both callers return 0 in every case.
        /// </summary>
        private static void RemoveService(string serviceName)
        {
            try
            {
                using (var sc = new ServiceController(serviceName))
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        Console.WriteLine("Stopping {0} service...", serviceName);
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        Console.WriteLine("Service stopped.");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error stopping service: {0}", ex.Message);
            }

            Console.WriteLine("Removing {0} service... ", serviceName);
            try
            {
                using (var service = WindowsService.GetService(serviceName))
                {
                    service.Delete();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Unable to remove service: {0}", ex.Message);
            }
            Console.WriteLine("Service removed.");
        }

        /// <summary>
        /// Creates the Temporary ASP.NET Files folder under the current runtime directory. Any
        /// exception is swallowed, so installation goes on.
        /// </summary>
        private static void InitializeASPNET()
        {
            var aspNetPath = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "Temporary ASP.NET Files");

            // creating the directory manually works around a bug described here for ASP.NET 2.0:
            // http://support.microsoft.com/?id=913711
            try
            {
                Directory.CreateDirectory(aspNetPath);
            }
            catch { }
        }

        /// <summary>
        /// User is LocalSystem when omitted. Both values go to the service registration with the /s
        /// switch.
        /// </summary>
        private int InstallService()
        {
            var user = Args("User").Value;
            var password = Args("Password").Value;

            return InstallService(BuildMasterService.GetServiceName(), BuildMasterService.GetFriendlyServiceName(), BuildMasterService.GetServiceDescription(), user, password, "/s");
        }
        /// <summary>
        /// Differs from the main install only in preparing the ASP.NET folder first and registering
        /// the web server names with /sws.
        /// </summary>
        private int InstallWebServerService()
        {
            var user = Args("User").Value;
            var password = Args("Password").Value;

            InitializeASPNET();

            return InstallService(BuildMasterWebServer.GetServiceName(), BuildMasterWebServer.GetFriendlyServiceName(), BuildMasterWebServer.GetServiceDescription(), user, password, "/sws");
        }
        private int UninstallService()
        {
            RemoveService(BuildMasterService.GetServiceName());
            return 0;
        }
        private int UninstallWebServerService()
        {
            RemoveService(BuildMasterWebServer.GetServiceName());
            return 0;
        }
        /// <summary>
        /// Starts the main service, plus the web server only when IntegratedWebServerConfig.Enabled
        /// is true. It then blocks on the combined task of the started services and returns 0 once
        /// every task has completed.
        /// </summary>
        private int RunInteractively()
        {
            Console.WriteLine();
            Console.WriteLine("BuildMaster Service Interactive Mode");
            Console.WriteLine();

            var services = new List<PrivobexService> { BuildMasterService.Instance };
            if (IntegratedWebServerConfig.Enabled)
            {
                services.Add(BuildMasterWebServer.Instance);
            }

            foreach (var service in services)
                service.Start();

            ConsoleCancelEventHandler cancelKeyPress = (source, e) =>
            {
                // Cancelling the event keeps Ctrl+C from ending the process at once. The services
                // are stopped here instead, and the wait below ends when their tasks complete.
                e.Cancel = true;
                foreach (var service in services)
                    service.Stop();
            };

            Console.CancelKeyPress += cancelKeyPress;

            try
            {
                Task.WhenAll(services.Select(s => s.Task)).GetAwaiter().GetResult();
            }
            finally
            {
                // Running in finally, this removal also happens when a faulted task rethrows
                // through GetResult, so the handler never outlives this call.
                Console.CancelKeyPress -= cancelKeyPress;
            }

            return 0;
        }
        /// <summary>
        /// Prints each HTTP.SYS reservation on this machine by its string form, then a blank line.
        /// </summary>
        private int ListReservations()
        {
            var currentReservations = HttpApi.GetAllReservations();

            Console.WriteLine("All URL reservations on {0}:", Environment.MachineName);
            foreach (var reservation in currentReservations)
                Console.WriteLine(reservation);

            Console.WriteLine();

            return 0;
        }
        /// <summary>
        /// Urls is split on semicolons with empty pieces dropped, so "a;;b" reserves a and b.
        /// Returns -1 when no URL is given. Returns -2 when the user cannot become a reservation
        /// account, or when any URL failed; a failed URL is printed and the rest are still tried.
        /// </summary>
        private int ReserveUrls()
        {
            var rawUrls = (Args("Urls").Value ?? "").Trim();
            if (string.IsNullOrEmpty(rawUrls))
            {
                Console.Error.WriteLine("URL must be specified to make a reservation.");
                return -1;
            }

            var user = (Args("User").Value ?? "").Trim();
            if (string.IsNullOrEmpty(user))
            {
                // A missing or blank User falls back to the NETWORK SERVICE account.
                user = "NT AUTHORITY\\NETWORK SERVICE";
            }


            UrlReservationAccount reservationAccount;
            try
            {
                // The account is built once, before any URL, so an unusable user name fails the
                // action without reserving anything. Each reservation grants only this account.
                reservationAccount = new UrlReservationAccount(user);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Unable to parse user name into SID: {0}", ex.Message);
                return -2;
            }

            bool hadAnyErrors = false;

            var urls = rawUrls.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var url in urls)
            {
                try
                {
                    var reservation = new UrlReservation(url, new[] { reservationAccount });

                    HttpApi.ReserveUrl(reservation);

                    Console.WriteLine("Reserved {0}", reservation);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Error reserving URL: {0}", ex.Message);
                    hadAnyErrors = true;
                }
            }

            Console.WriteLine();

            return hadAnyErrors ? -2 : 0;
        }
        /// <summary>
        /// Uses the same splitting and return codes as ReserveUrls: -1 with no URL and -2 if any
        /// deletion failed. Every URL is attempted regardless of earlier failures.
        /// </summary>
        private int DeleteReservations()
        {
            var rawUrls = (Args("Urls").Value ?? "").Trim();
            if (string.IsNullOrEmpty(rawUrls))
            {
                Console.Error.WriteLine("URL to delete must be specified.");
                return -1;
            }

            bool hadAnyErrors = false;

            var urls = rawUrls.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var url in urls)
            {
                try
                {
                    HttpApi.DeleteReservation(url);
                    Console.WriteLine("Deleted {0}", url);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Error deleting reservation: {0}", ex.Message);
                    hadAnyErrors = true;
                }
            }

            Console.WriteLine();

            return hadAnyErrors ? -2 : 0;
        }

        /// <summary>
        /// Works in a fixed order. First the user directory rows, then the web settings that select
        /// directory 1 and turn off integrated authentication. Then come the Administrators group,
        /// the Admin user and its password, and finally a role holding every task, granted to that
        /// group.
        /// </summary>
        private int ResetAdminPassword()
        {
            Console.WriteLine("Ensuring user directories exist...");
            // Ids are fixed; directory 1 must be the built-in directory because the web setting
            // below selects id 1.
            var userDirsById = new Dictionary<int, UserDirectory>
            {
                { 1, new BuiltInDirectory() },
                { 2, new LdapDirectory() },
                { 3, new MultiDomainActiveDirectory() }
            };

            var existingUserDirs = DB.UserDirectories_GetDirectories().ToDictionary(i => i.UserDirectory_Id);

            foreach (var kvp in userDirsById)
            {
                if (existingUserDirs.GetValueOrDefault(kvp.Key)?.GetType() != kvp.Value.GetType())
                {
                    // The display name comes from the type's DisplayName attribute, or null if it
                    // has none. The directory object is stored as persisted XML under its fixed
                    // id.
                    DB.UserDirectories_CreateOrUpdateDirectory(kvp.Value.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName, Persistence.SerializeToPersistedObjectXml(kvp.Value), kvp.Key);
                }
            }
            // Id 4 is written on every run from a literal XML form with empty properties, not from
            // a serialized instance.
            DB.UserDirectories_CreateOrUpdateDirectory("Active Directory (New)", @"<Privobex.Extensions.UserDirectories.ADUserDirectory Assembly=""PrivobexCore""><Properties /></Privobex.Extensions.UserDirectories.ADUserDirectory>", 4);

            Console.WriteLine("Setting to UserDirectoryId to BuiltInDirectory...");
            BuildMasterConfig.Web.UserDirectoryId = 1;
            Console.WriteLine("Setting IntegratedAuthenticationEnabled to false...");
            BuildMasterConfig.Web.IntegratedAuthenticationEnabled = false;

            Console.WriteLine("Ensuring \"Administrators\" group...");
            DB.Users_CreateOrUpdateGroup("Administrators", null);

            Console.WriteLine("Ensuring \"Admin\" user ...");
            // An existing Admin user is kept as it is; only a missing one is created, listed in
            // the Administrators group.
            if (DB.Users_GetUser("Admin").Users.FirstOrDefault() == null)
            {
                Console.WriteLine("No existing Admin account was found. Creating...");
                DB.Users_CreateOrUpdateUser("Admin", "Admin", "<groups><group>Administrators</group></groups>", null, YNIndicator.No);
            }
            Console.WriteLine("Setting \"Admin\" password to \"Admin\"...");
            // PBKDF2 with a new random 10-byte salt and 10,000 iterations, keeping 20 bytes. Hash
            // and salt are stored together, so login checks must repeat the derivation with that
            // salt, iteration count and length.
            using (var pbkdf2 = new Rfc2898DeriveBytes("Admin", 10, 10000))
            {
                byte[] hash = pbkdf2.GetBytes(20);
                DB.Users_SetPassword("Admin", hash, pbkdf2.Salt, null);
            }

            Console.WriteLine("Ensuring \"Administer\" task ...");
            // Finds a role named Administer ignoring case and passes its id to update it, or null
            // to create it. The task list is every task id joined by commas, so tasks 1, 2 and 5
            // give "1,2,5".
            int? roleId = DB.Security_CreateOrUpdateRole(DB.Security_GetRoles(null).Roles.FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase))?.Role_Id, "Administer", "Allows unrestricted access to all functionality within BuildMaster.", string.Join(",", DB.Security_GetTasks().Select(t => t.Task_Id.ToString())));

            Console.WriteLine("Assigning \"Administer\" task ...");
            DB.Security_AddPrivilege(null, 1, "Administrators", "G", roleId, null, null,null, "G");

            Console.WriteLine("Admin account reset.");
            return 0;
        }

        /// <summary>
        /// Writes a new DACL on the main service holding only two allow entries, one for the
        /// built-in Administrators group and one for the given user, each with its own access mask.
        /// Entries already on the service are replaced, not merged. An untranslatable user name or
        /// a failing native call prints the error and returns -1.
        /// </summary>
        private int EnsureServiceControl()
        {
            try
            {
                var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var user = (SecurityIdentifier)new NTAccount(this.Args("User").Value).Translate(typeof(SecurityIdentifier));

                // Neither a container nor a directory-object ACL; capacity 2 fits the two entries
                // added next.
                var dacl = new DiscretionaryAcl(false, false, 2);
                dacl.AddAccess(AccessControlType.Allow, administrators, 0xf01ff, InheritanceFlags.None, PropagationFlags.None);
                dacl.AddAccess(AccessControlType.Allow, user, 0x3c, InheritanceFlags.None, PropagationFlags.None);

                Console.WriteLine("Setting ServiceSecurity...");

                ServiceControlSecurity.SetServiceSecurity(BuildMasterService.GetServiceName(), dacl);

                Console.WriteLine("Privileges set.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error granting service control privileges:");
                Console.Error.WriteLine(ex.Message);
                return -1;
            }
        }
        /// <summary>
        /// Gives each artifact stored in the new path style a symbolic link at the old location
        /// Application\Release\Build\Deployable\Name.zip under the base path. For example,
        /// application 3, release 1.2, build 7, no deployable and artifact Web give
        /// 3\1.2\7\0\Web.zip. Artifacts are skipped when they have no path or no file, or when the
        /// old-style file already exists. A failed link prints a hint and the loop continues, so
        /// the method returns 0 unless the base path is unset.
        /// </summary>
        private int CreateArtifactLinks()
        {
            var targetDirectory = BuildMasterConfig.Artifacts.BasePath;
            if (string.IsNullOrEmpty(targetDirectory))
            {
                Console.Error.WriteLine("ArtifactsBasePath is not configured.");
                return -1;
            }

            var db = new DB.Context(false);

            var artifacts = db.Artifacts_GetArtifacts(null, null, null, null, null);

            foreach (var artifact in artifacts)
            {
                if (string.IsNullOrEmpty(artifact.Artifact_Path))
                    continue;

                if (!FileEx.Exists(PathEx.Combine(targetDirectory, artifact.Artifact_Path)))
                    continue;

                var targetRelativePath = $@"{artifact.Application_Id}\{artifact.Release_Number}\{artifact.Build_Number}\{artifact.Deployable_Id ?? 0}\{artifact.Artifact_Name}.zip";
                var targetFull = PathEx.Combine(targetDirectory, targetRelativePath);
                if (FileEx.Exists(targetFull))
                    continue;

                DirectoryEx.Create(PathEx.GetDirectoryName(targetFull));

                // The link target is relative to the link's folder, which sits four levels below
                // the base path. Four parent steps climb back to the base before Artifact_Path is
                // appended.
                var file = @"..\..\..\..\" + artifact.Artifact_Path;

                try
                {
                    Console.WriteLine("Creating link: " + artifact.Artifact_Path + " => " + targetRelativePath);
                    FileEx.CreateSymbolicLink(targetFull, file);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Could not create symbolic link at " + targetFull + ". Make sure you are running this tool as an administrator. Error message: " + ex.Message);
                }
            }

            return 0;
        }

        /// <summary>
        /// Sets a service's DACL through the Win32 SetNamedSecurityInfoW function, passing the ACL
        /// in binary form.
        /// </summary>
        private static class ServiceControlSecurity
        {
            /// <summary>
            /// Only the DACL flag is passed and owner, group and SACL are null, so only the DACL
            /// changes. A nonzero return is the Win32 error code and is thrown as a Win32Exception.
            /// </summary>
            public static void SetServiceSecurity(string serviceName, DiscretionaryAcl dacl)
            {
                const uint DACL_SECURITY_INFORMATION = 4;

                var raw = new byte[dacl.BinaryLength];
                dacl.GetBinaryForm(raw, 0);

                var result = NativeMethods.SetNamedSecurityInfo(serviceName, SE_OBJECT_TYPE.SE_SERVICE, DACL_SECURITY_INFORMATION, 
                    null, null, raw, null);

                if (result != 0)
                {
                    throw new Win32Exception((int)result);
                }
            }

            /// <summary>
            /// Values are implicit, so member order must mirror the native enumeration: SE_SERVICE
            /// is 2, and reordering would target another object type.
            /// </summary>
            private enum SE_OBJECT_TYPE : uint
            {
                SE_UNKNOWN_OBJECT_TYPE = 0,
                SE_FILE_OBJECT,
                SE_SERVICE,
                SE_PRINTER,
                SE_REGISTRY_KEY,
                SE_LMSHARE,
                SE_KERNEL_OBJECT,
                SE_WINDOW_OBJECT,
                SE_DS_OBJECT,
                SE_DS_OBJECT_ALL,
                SE_PROVIDER_DEFINED_OBJECT,
                SE_WMIGUID_OBJECT,
                SE_REGISTRY_WOW64_32KEY
            }

            private static class NativeMethods
            {
                /// <summary>
                /// SetLastError is off because the function reports failure through its return
                /// value. Byte arrays are passed as pointers to their first element, and null
                /// arrays as null pointers.
                /// </summary>
                [DllImport("advapi32.dll", EntryPoint = "SetNamedSecurityInfoW", CharSet = CharSet.Unicode, SetLastError = false)]
                public static extern uint SetNamedSecurityInfo(
                    [MarshalAs(UnmanagedType.LPWStr)] string pObjectName,
                    SE_OBJECT_TYPE ObjectType,
                    uint SecurityInfo,
                    [MarshalAs(UnmanagedType.LPArray)] byte[] psidOwner,
                    [MarshalAs(UnmanagedType.LPArray)] byte[] psidGroup,
                    [MarshalAs(UnmanagedType.LPArray)] byte[] pDacl,
                    [MarshalAs(UnmanagedType.LPArray)] byte[] pSacl);
            }
        }
    }
}
