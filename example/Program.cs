// Stands in for Windows Installer, the host of the installer class: it loads the custom action's
// dll, creates each exported class marked [RunInstaller(true)], gives it an InstallContext whose
// AssemblyPath is the dll's path, and calls one action on it. Nothing more of Windows Installer.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace RunInstallerAction
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string[] actions = { "install", "commit", "rollback", "uninstall" };
            if (args.Length != 2 || Array.IndexOf(actions, args[0]) < 0)
            {
                Console.Error.WriteLine("usage: RunInstallerAction.exe install|commit|rollback|uninstall <path of InstallCustomActionZbr.dll>");
                return 2;
            }
            string assemblyPath = Path.GetFullPath(args[1]);
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            foreach (Type type in assembly.GetExportedTypes())
            {
                var attribute = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (attribute == null || !attribute.RunInstaller) continue;
                var installer = (Installer)Activator.CreateInstance(type);
                // Set on Parameters: Mono's InstallContext lowercases values parsed from a command line.
                installer.Context = new InstallContext();
                installer.Context.Parameters["AssemblyPath"] = assemblyPath;
                try
                {
                    switch (args[0])
                    {
                        case "install": installer.Install(new Hashtable()); break;
                        case "commit": installer.Commit(new Hashtable()); break;
                        case "rollback": installer.Rollback(new Hashtable()); break;
                        case "uninstall": installer.Uninstall(new Hashtable()); break;
                    }
                }
                catch (InstallException e)
                {
                    Console.Error.WriteLine(e.Message);
                    return 1;
                }
            }
            return 0;
        }
    }
}
