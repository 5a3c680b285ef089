// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime): command attributes, the extension-application interface, its exception and registry access.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Redraw = 4,
        Session = 2097152
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        /// <summary>
        /// The flags are dropped here, unlike AutoCAD, whose attribute keeps them in its Flags
        /// property.
        /// </summary>
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName)
        {
        }

        public string GlobalName { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>
    /// Holds only a message here; AutoCAD's exception also carries an ErrorStatus.
    /// </summary>
    public class Exception : System.Exception
    {
        internal Exception(string message) : base(message)
        {
        }
    }

    public static class Registry
    {
        public static readonly RegistryKey CurrentUser = new RegistryKey(Microsoft.Win32.Registry.CurrentUser, true);
    }

    // Wraps a key of the machine's registry; closing a root key only flushes it, so it stays usable.
    public sealed class RegistryKey
    {
        private readonly Microsoft.Win32.RegistryKey key;
        private readonly bool isRoot;

        internal RegistryKey(Microsoft.Win32.RegistryKey key, bool isRoot)
        {
            this.key = key;
            this.isRoot = isRoot;
        }

        private static RegistryKey Wrap(Microsoft.Win32.RegistryKey key) => key == null ? null : new RegistryKey(key, false);
        public RegistryKey OpenSubKey(string name, bool writable) => Wrap(key.OpenSubKey(name, writable));
        public RegistryKey CreateSubKey(string subkey) => Wrap(key.CreateSubKey(subkey));
        public object GetValue(string name) => key.GetValue(name);
        public void SetValue(string name, object value) => key.SetValue(name, value);

        public void Close()
        {
            if (isRoot)
            {
                key.Flush();
            }
            else
            {
                key.Close();
            }
        }
    }
}
