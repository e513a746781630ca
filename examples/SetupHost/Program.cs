using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using VSDCustomAction;

namespace SetupHost
{
    /// <summary>
    /// Plays the setup's part for Installer1: hands it the install folder as INSTALLDIR and calls
    /// its after-install or after-uninstall hook, as installutil calls an installer's hooks.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "install" && args[0] != "uninstall"))
            {
                Console.Error.WriteLine("usage: SetupHost install|uninstall INSTALLDIR");
                return 2;
            }
            Run(args[0], args[1]);
            Console.WriteLine("After-{0} step done for {1}", args[0], args[1]);
            return 0;
        }

        public static void Run(string step, string installDir)
        {
            Installer1 installer = new Installer1();
            installer.Context = new InstallContext();
            installer.Context.Parameters["INSTALLDIR"] = installDir;
            string hook = step == "install" ? "OnAfterInstall" : "OnAfterUninstall";
            typeof(Installer1).GetMethod(hook, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(installer, new object[] { new Hashtable() });
        }
    }
}
