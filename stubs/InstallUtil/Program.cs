// Stand-in for Windows' InstallUtil (Mono's installutil runs an empty Installer.Install):
// loads an installer assembly, creates each [RunInstaller(true)] installer, gives its Context
// "targetdir" from the command line and runs the after-install step, as InstallUtil does.
// Usage: InstallUtil.exe /targetdir=<folder> <installer assembly>
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

public static class InstallUtil
{
    public static int Main(string[] args)
    {
        string targetdir = args.Where(a => a.StartsWith("/targetdir=")).Select(a => a.Substring("/targetdir=".Length)).FirstOrDefault();
        string assemblyPath = args.Last(a => !a.StartsWith("/"));
        Install(Assembly.LoadFrom(assemblyPath), targetdir);
        return 0;
    }

    public static void Install(Assembly assembly, string targetdir)
    {
        MethodInfo onAfterInstall = typeof(Installer).GetMethod("OnAfterInstall", BindingFlags.Instance | BindingFlags.NonPublic);
        foreach (Type type in assembly.GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t)
            && t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller)))
        {
            var installer = (Installer)Activator.CreateInstance(type);
            installer.Context = new InstallContext();
            installer.Context.Parameters["targetdir"] = targetdir;
            onAfterInstall.Invoke(installer, new object[] { new Hashtable() });
            Console.WriteLine($"{type.FullName}: installed");
        }
    }
}
