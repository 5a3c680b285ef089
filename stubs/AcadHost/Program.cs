// Stand-in for AutoCAD itself: loads plug-in assemblies, starts their IExtensionApplication and runs their [CommandMethod] commands from the command line and standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost
{
    public static class Program
    {
        private static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        // Usage: AcadHost <plugin.dll>... [-- COMMAND ...]; then one command line or answer per line of standard input, up to QUIT.
        public static int Main(string[] args)
        {
            int separator = Array.IndexOf(args, "--");
            string[] plugins = separator < 0 ? args : args.Take(separator).ToArray();
            var input = new Queue<string>(separator < 0 ? new string[0] : args.Skip(separator + 1));
            if (plugins.Length == 0)
            {
                Console.Error.WriteLine("Usage: AcadHost <plugin.dll>... [-- COMMAND ...]");
                return 1;
            }
            Application.ReadInput = () =>
            {
                bool echo = input.Count > 0 || Console.IsInputRedirected;
                string line = input.Count > 0 ? input.Dequeue() : Console.ReadLine();
                if (echo && line != null)
                {
                    Console.Write(line);
                }
                return line;
            };

            var applications = new List<IExtensionApplication>();
            foreach (string plugin in plugins)
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(plugin).GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    Register(type);
                    if (type.IsClass && !type.IsAbstract && typeof(IExtensionApplication).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                    {
                        Run(type.Name, () => applications.Add((IExtensionApplication)Instance(type)));
                    }
                }
            }
            applications.ForEach(a => Run(a.GetType().Name + ".Initialize", a.Initialize));
            Run("ribbon", ComponentManager.InitializeItems);

            string command;
            while ((command = Application.NextCommandLine()) != null && !command.Trim().Equals("QUIT", StringComparison.OrdinalIgnoreCase))
            {
                Run(command.Trim(), () => Application.RunCommandLine(command));
            }
            applications.ForEach(a => Run(a.GetType().Name + ".Terminate", a.Terminate));
            Console.WriteLine();
            return 0;
        }

        /// <summary>
        /// Here one instance per class serves every instance command and extension application,
        /// while AutoCAD creates a separate instance of a command class for each open document.
        /// </summary>
        private static object Instance(Type type) => instances.TryGetValue(type, out object o) ? o : instances[type] = Activator.CreateInstance(type);

        private static void Register(Type type)
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            MethodInfo[] methods;
            try
            {
                methods = type.GetMethods(all);
            }
            catch (System.Exception)
            {
                return;
            }
            foreach (MethodInfo method in methods.Where(m => m.IsStatic || !type.IsAbstract))
            {
                foreach (CommandMethodAttribute attribute in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                {
                    // The attribute's flags are ignored here, while AutoCAD applies them, for
                    // example running a Session command in the application context.
                    Application.Commands[attribute.GlobalName] = () =>
                    {
                        try
                        {
                            method.Invoke(method.IsStatic ? null : Instance(type), null);
                        }
                        catch (TargetInvocationException e)
                        {
                            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        }
                    };
                }
            }
        }

        private static void Run(string what, Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception e)
            {
                e = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Console.Write("\n; error in " + what + ": " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
