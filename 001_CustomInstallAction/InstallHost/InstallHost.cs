using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallHost
{
    /// <summary>
    /// Does the host's part of InstallUtil / the MSI for a setup custom action:
    ///   InstallHost.exe &lt;installer assembly&gt; /targetdir=&lt;install dir&gt;/ /startup=0|1
    /// Loads the assembly, creates its [RunInstaller(true)] class, fills Context.Parameters and
    /// calls Install then Commit. Mono's installutil cannot do this (it rejects /targetdir= and
    /// /startup= and never sets the installer's Context).
    /// </summary>
    public static class InstallHost
    {
        public static void Main(string[] args)
        {
            var assembly = Assembly.LoadFrom(args[0]);
            var type = assembly.GetTypes().First(t => typeof(Installer).IsAssignableFrom(t)
                && t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));
            var installer = (Installer)Activator.CreateInstance(type);

            // The .NET Framework way: "/name=value" -> Parameters["name"] = value, "/name" -> "true".
            // Mono's InstallContext(string, string[]) keeps the '/' in the names and changes the values.
            var context = new InstallContext();
            foreach (var arg in args.Skip(1).Concat(new[] { "/assemblypath=" + assembly.Location }))
            {
                var p = arg.TrimStart('/', '-');
                int i = p.IndexOf('=');
                context.Parameters[i < 0 ? p : p.Substring(0, i)] = i < 0 ? "true" : p.Substring(i + 1);
            }
            installer.Context = context;

            // Mono's Installer.Install/Commit are empty and raise no events: raise them here.
            var state = new Hashtable();
            bool mono = Type.GetType("Mono.Runtime") != null;
            Action<string> raise = name =>
            {
                if (mono) typeof(Installer).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state });
            };
            raise("OnBeforeInstall");
            installer.Install(state);
            raise("OnAfterInstall");
            raise("OnCommitting");
            installer.Commit(state);
            raise("OnCommitted");
        }
    }
}
