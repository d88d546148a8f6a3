// Stand-in for installutil: Mono's installutil neither sets an installer's Context nor runs its
// child installers, so their handlers never fire there. This does installutil's part and no more:
// it creates each [RunInstaller(true)] installer of the assembly, sets its Context's assemblyPath
// parameter and raises the events of installutil's run on each of its installers.
// Usage: mono InstallUtil.exe [/u] path/to/SynExcel.exe
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    public static class InstallUtil
    {
        public static int Main(string[] args)
        {
            var uninstall = args.Contains("/u");
            var assemblyPath = Path.GetFullPath(args.Last());
            foreach (var type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                var attribute = type.GetCustomAttribute<RunInstallerAttribute>();
                if (attribute != null && attribute.RunInstaller)
                    Run((Installer)Activator.CreateInstance(type), assemblyPath, uninstall);
            }
            Console.WriteLine((uninstall ? "Uninstalled " : "Installed ") + assemblyPath);
            return 0;
        }

        /// <summary>
        /// install: AfterInstall; uninstall: BeforeUninstall, then AfterUninstall, on each child installer.
        /// </summary>
        public static void Run(Installer installer, string assemblyPath, bool uninstall)
        {
            // Mono's InstallContext keeps the '/' of "/assemblyPath=" in the key: the parameter is set by name
            installer.Context = new InstallContext();
            installer.Context.Parameters["assemblyPath"] = assemblyPath;
            var events = uninstall ? new[] { "OnBeforeUninstall", "OnAfterUninstall" } : new[] { "OnAfterInstall" };
            foreach (var name in events)
                foreach (Installer child in installer.Installers)
                    typeof(Installer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(child, new object[] { new System.Collections.Hashtable() });
        }
    }
}
