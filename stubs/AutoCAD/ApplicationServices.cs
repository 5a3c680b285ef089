// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices): the application, its one document and the command line that AcadHost drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["CELTSCALE"] = 1.0
        };
        private static readonly List<string> answers = new List<string>();

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        /// <summary>
        /// Fixed at 24.1 in this stub, whereas AutoCAD reports the release that is actually
        /// running.
        /// </summary>
        public static Version Version { get; } = new Version(24, 1);

        /// <summary>
        /// A name that is not in the table gives null in this stub, and only CELTSCALE is preset,
        /// whereas AutoCAD throws for an unknown system variable.
        /// </summary>
        public static object GetSystemVariable(string name) => variables.TryGetValue(name, out object value) ? value : null;
        public static void SetSystemVariable(string name, object value) => variables[name] = value;

        // Host side: the commands by global name, and the source of typed input (a line, or null at the end).
        public static readonly Dictionary<string, Action> Commands = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        public static Func<string> ReadInput = Console.ReadLine;

        public static string NextCommandLine()
        {
            Console.Write("\nCommand: ");
            return NextQueuedOrTyped();
        }

        // What the document has queued to execute comes before typed input.
        private static string NextQueuedOrTyped()
        {
            Queue<string> queued = DocumentManager.MdiActiveDocument.Queued;
            if (queued.Count == 0)
            {
                return ReadInput();
            }
            Console.Write(queued.Peek());
            return queued.Dequeue();
        }

        // A command line is a command name followed by its first answers, separated by spaces.
        public static void RunCommandLine(string line)
        {
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0)
            {
                RunCommand(parts[0], parts.Skip(1));
            }
        }

        internal static void RunCommand(string name, IEnumerable<string> args)
        {
            if (!Commands.TryGetValue(name.TrimStart('_', '.'), out Action command))
            {
                Console.Write("\nUnknown command \"" + name.ToUpperInvariant() + "\".");
                return;
            }
            int rest = answers.Count;
            answers.InsertRange(0, args);
            try
            {
                command();
            }
            finally
            {
                answers.RemoveRange(0, Math.Max(0, answers.Count - rest));
            }
        }

        internal static string NextInput()
        {
            if (answers.Count == 0)
            {
                return NextQueuedOrTyped();
            }
            string answer = answers[0];
            answers.RemoveAt(0);
            Console.Write(answer);
            return answer;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        private static readonly HashSet<string> menus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void LoadPartialMenu(string fileName)
        {
            if (!File.Exists(fileName) || !menus.Add(Path.GetFullPath(fileName)))
            {
                throw new Runtime.Exception("Cannot load the partial menu " + fileName);
            }
        }

        public static void UnloadPartialMenu(string fileName) => menus.Remove(Path.GetFullPath(fileName));
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; } = new Document();
    }

    public class Document
    {
        internal readonly Queue<string> Queued = new Queue<string>();

        internal Document()
        {
            Database = new Database(true, false);
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public GraphicsSystem.Manager GraphicsManager { get; } = new GraphicsSystem.Manager();
        public TransactionManager TransactionManager => Database.TransactionManager;
        public Hashtable UserData { get; } = new Hashtable();

        // The text runs as a command line once the current command has ended.
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            foreach (string line in command.Split('\r', '\n').Where(l => l.Trim().Length > 0))
            {
                Queued.Enqueue(line);
            }
        }

        /// <summary>
        /// The lock does nothing in this stub, and its Dispose is empty, whereas AutoCAD really
        /// locks the document until the lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
