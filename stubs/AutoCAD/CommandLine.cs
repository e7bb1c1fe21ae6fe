// Stand-in for AutoCAD itself (AutoCAD can't be had here): acad.exe opens a drawing as the active
// document and reads typed lines: NETLOAD <path> loads a plug-in as AutoCAD does, a command name
// runs that command, SAVE writes the drawing, QUIT or the end of input exits. Idle is raised each
// time the command line waits. Commands run on the thread of a Windows Forms message loop.
// Usage: mono acad.exe <drawing.dwg>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CyvoZa.Tests")]

namespace AcadStandIn
{
    public static class CommandLine
    {
        private const string Esc = "\x1b";
        private static readonly BlockingCollection<string> Typed = new BlockingCollection<string>();
        private static readonly ConcurrentQueue<string> Sent = new ConcurrentQueue<string>();
        private static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Type, object> CommandObjects = new Dictionary<Type, object>();
        private static readonly List<IExtensionApplication> Applications = new List<IExtensionApplication>();
        private static bool _ended;

        [STAThread]
        public static int Main(string[] args)
        {
            string path = Path.GetFullPath(args[0]);
            var database = new Database(!File.Exists(path), false);
            if (File.Exists(path))
                database.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, false, "");
            else
                database.SaveAs(path, DwgVersion.Current);
            CoreApplication.DocumentManager.MdiActiveDocument = new Document(database);
            Write($"打开图形: {path}");

            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) Typed.Add(line);
                _ended = true;
                Typed.CompleteAdding();
            }) { IsBackground = true };
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) => Pump();
            timer.Start();
            reader.Start();
            Write("\n命令: ");
            System.Windows.Forms.Application.Run();
            return 0;
        }

        public static void Write(string message)
        {
            Console.Out.Write(message);
            Console.Out.Flush();
        }

        /// <summary>Queues text as typed input: each space or line break ends a line; "\x1b" is Esc.</summary>
        public static void Send(string text)
        {
            var lines = text.Replace(Esc, Esc + "\n").Split(' ', '\n').ToList();
            if (lines.Last() == "") lines.RemoveAt(lines.Count - 1);
            lines.ForEach(Sent.Enqueue);
        }

        /// <summary>The next typed line (null at the end of input); Esc reads as an empty line.</summary>
        public static string ReadInput()
        {
            if (!Sent.TryDequeue(out string line) && !Typed.TryTake(out line, Timeout.Infinite))
                return null;
            Console.Out.WriteLine(line);
            return line == Esc ? "" : line;
        }

        private static bool _busy;

        /// <summary>Runs what has been typed, then raises Idle and waits for more.</summary>
        private static void Pump()
        {
            if (_busy || (Sent.IsEmpty && Typed.Count == 0 && !_ended)) return;
            _busy = true;
            for (bool first = true; !Sent.IsEmpty || Typed.Count > 0; first = false)
            {
                if (!first) Write("\n命令: ");
                string line = ReadInput()?.Trim();
                if (!string.IsNullOrEmpty(line)) Run(line);
            }
            if (_ended && Sent.IsEmpty) Quit();
            Guard(CoreApplication.RaiseIdle);
            Write("\n命令: ");
            _busy = false;
        }

        private static void Run(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 2);
            switch (words[0].ToUpperInvariant())
            {
                case "NETLOAD":
                    Guard(() => NetLoad(words[1].Trim('"')));
                    break;
                case "SAVE":
                    var database = CoreApplication.DocumentManager.MdiActiveDocument.Database;
                    database.SaveAs(database.Filename, DwgVersion.Current);
                    Write($"\n已保存: {database.Filename}");
                    break;
                case "QUIT":
                    Quit();
                    break;
                default:
                    if (Commands.TryGetValue(words[0], out MethodInfo command))
                        Guard(() => command.Invoke(command.IsStatic ? null : CommandObject(command.DeclaringType), null));
                    else
                        Write($"\n未知命令\"{words[0]}\"。");
                    break;
            }
        }

        /// <summary>As AutoCAD's NETLOAD: each IExtensionApplication is created and initialised, each [CommandMethod] registered.</summary>
        private static void NetLoad(string path)
        {
            var assembly = Assembly.LoadFrom(path);
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            var applications = new List<Type>();
            foreach (var type in types)
            {
                try
                {
                    foreach (var method in type.GetMethods().Where(m => m.IsDefined(typeof(CommandMethodAttribute))))
                        Commands[method.GetCustomAttribute<CommandMethodAttribute>().GlobalName] = method;
                    if (typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract) applications.Add(type);
                }
                catch (TypeLoadException) { }
            }
            foreach (var type in applications)
            {
                var application = (IExtensionApplication)Activator.CreateInstance(type);
                Applications.Add(application);
                application.Initialize();
            }
            Write($"\n已加载: {path}");
        }

        private static object CommandObject(Type type)
        {
            if (!CommandObjects.TryGetValue(type, out object instance))
                CommandObjects[type] = instance = Activator.CreateInstance(type);
            return instance;
        }

        /// <summary>An exception out of a command or handler is printed and the command line goes on.</summary>
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                Write($"\n异常: {ex.GetType().FullName}: {ex.Message}");
            }
        }

        private static void Quit()
        {
            Applications.ForEach(a => Guard(a.Terminate));
            Write("\n退出\n");
            Environment.Exit(0);
        }
    }
}
