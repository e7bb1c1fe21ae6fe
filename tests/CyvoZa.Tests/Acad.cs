/*
 * Test helpers that start acad.exe as a child process with CyvoZa.dll NETLOADed, type commands
 * into its standard input and watch its standard output for expected text. They also connect to
 * the plug-in over a local WebSocket as the web page does, and build or read drawing files through
 * the Database API. Acad's constructor copies the output on a background thread into one shared
 * buffer that Type and WaitFor both read. Type records the buffer's length and WaitFor searches
 * only text after that mark, so each WaitFor must follow the Type whose answer it expects. Dispose
 * quits or kills the process and writes everything captured to acad.log in the session's home
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using WebSocketSharp;
using Xunit;

namespace CyvoZa.Tests
{
    /// <summary>A session of the AutoCAD stand-in (acad.exe) with the plug-in NETLOADed, driven through its command line.</summary>
    public sealed class Acad : IDisposable
    {
        /// <summary>
        /// Folder the tests run from; acad.exe is started from here, and CyvoZa.dll is loaded from
        /// here unless another plug-in folder is given.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        /// <summary>
        /// Offset into _output at the last Type call; WaitFor starts its search there, so text
        /// printed before that call can't satisfy a later wait.
        /// </summary>
        private int _typed;

        public Acad(string drawing, string home, string pluginDirectory = null)
        {
            Home = home;
            var start = new ProcessStartInfo(Path.Combine(Bin, "acad.exe"), $"\"{drawing}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = home,
            };
            // TMPDIR and HOME both point at the session folder, so Mono's temp path and the user's
            // home resolve inside it and separate sessions don't share files.
            start.EnvironmentVariables["TMPDIR"] = home;
            start.EnvironmentVariables["HOME"] = home;
            // MONO_IOMAP=all lets Mono accept backslashes and mismatched letter case in paths;
            // LANG makes the child write UTF-8, matching StandardOutputEncoding, which the Chinese
            // texts that WaitFor looks for depend on.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            _process = Process.Start(start);
            // Reads in chunks, not lines, so prompts that end without a newline still reach the
            // buffer; the lock matters because Output reads the buffer from the test thread at the
            // same time.
            new Thread(() =>
            {
                var buffer = new char[4096];
                for (int n; (n = _process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0;)
                    lock (_output) _output.Append(buffer, 0, n);
            }) { IsBackground = true }.Start();
            // The constructor blocks until the load message appears, and throws TimeoutException
            // after 30 seconds if it doesn't.
            Type($"NETLOAD {Path.Combine(pluginDirectory ?? Bin, "CyvoZa.dll")}");
            WaitFor("已加载");
        }

        /// <summary>The session's home and temp folder (BeesUserInfo.json, AutoCAD_Downloads).</summary>
        public string Home { get; }

        public string Output { get { lock (_output) return _output.ToString(); } }

        /// <summary>Types the lines; WaitFor looks at what comes after them.</summary>
        public void Type(params string[] lines)
        {
            // The mark is taken before writing, so every reply to these lines lies after it; with
            // several lines, WaitFor can match the reply to any of them.
            _typed = Output.Length;
            foreach (var line in lines) _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        public void WaitFor(string text, int seconds = 30)
        {
            // Polls every 50 ms until the deadline; the exception carries the whole output, not
            // just the part after the mark.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50))
                if (Output.IndexOf(text, _typed, StringComparison.Ordinal) >= 0) return;
            throw new TimeoutException($"\"{text}\" not seen in:\n{Output}");
        }

        /// <summary>Saves the drawing and reads it back.</summary>
        public List<Entity> SaveAndRead(string drawing)
        {
            Type("SAVE");
            // Waiting for the save message before reading ensures the file on disk is complete.
            WaitFor("已保存");
            return Drawings.Read(drawing);
        }

        public void Dispose()
        {
            // QUIT is typed inside try because writing to standard input may fail once the process
            // has ended; after 10 seconds the process is killed, and the log is written either
            // way.
            try
            {
                Type("QUIT");
                _process.WaitForExit(10000);
            }
            catch (Exception) { }
            if (!_process.HasExited) _process.Kill();
            File.WriteAllText(Path.Combine(Home, "acad.log"), Output);
        }

        /// <summary>
        /// The GUID in "N" format is 32 hex digits, so each call gives a fresh, empty folder under
        /// the temp path.
        /// </summary>
        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cyvoza-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>A token the web page hands over: a JWT whose payload carries UserId.</summary>
        public static string Token(string userId, DateTimeOffset expires)
        {
            // Encodes as base64url without padding: '+' becomes '-', '/' becomes '_' and trailing
            // '=' is dropped. DesignService.IsValidToken reverses this on the middle part,
            // requires three parts and compares exp with the current time, so an expires in the
            // past makes CreateSubProject answer code -2.
            string Part(object value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return $"{Part(new { alg = "HS256", typ = "JWT" })}.{Part(new { UserId = userId, exp = expires.ToUnixTimeSeconds() })}.c2lnbg";
        }

        /// <summary>
        /// Writes the user file into the session's home folder with the keys UserName and ToKen,
        /// spelled as shown.
        /// </summary>
        public static void SaveUser(string home, string userName, string token)
            => File.WriteAllText(Path.Combine(home, "BeesUserInfo.json"), JsonConvert.SerializeObject(new { UserName = userName, ToKen = token }));
    }

    /// <summary>The web page's side: a WebSocket client of the plug-in.</summary>
    public sealed class Page : IDisposable
    {
        /// <summary>
        /// Connects to a fixed local port, so the plug-in must already be listening on 51200 when a
        /// Page is created.
        /// </summary>
        private readonly WebSocket _socket = new WebSocket("ws://127.0.0.1:51200/");
        private readonly BlockingCollection<string> _messages = new BlockingCollection<string>();

        public Page()
        {
            // Each incoming message is queued in arrival order; Next takes them one at a time, so
            // messages a test doesn't read stay queued for the next Next call.
            _socket.OnMessage += (s, e) => _messages.Add(e.Data);
            _socket.Connect();
            // The first message must be the welcome; otherwise the constructor fails the test.
            Assert.Contains("\"type\":\"welcome\"", Next(), StringComparison.Ordinal);
        }

        public void Send(string text) => _socket.Send(text);

        public string Next(int seconds = 30)
        {
            // The timeout is given in milliseconds; with none in time, the assertion fails the
            // test instead of returning null.
            Assert.True(_messages.TryTake(out string message, seconds * 1000), "no message from the plug-in");
            return message;
        }

        public void Dispose() => _socket.Close();
    }

    /// <summary>Drawings of the AutoCAD stand-in, made and read through its API.</summary>
    public static class Drawings
    {
        /// <summary>
        /// Database(true, true) starts from a default drawing that has a model space; the entities
        /// are committed before SaveAs. Returning the path lets a call be nested, as in
        /// Open(Drawings.Make(...)).
        /// </summary>
        public static string Make(string path, params Entity[] entities)
        {
            using (var db = new Database(true, true))
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                foreach (var entity in entities)
                {
                    modelSpace.AppendEntity(entity);
                    tr.AddNewlyCreatedDBObject(entity, true);
                }
                tr.Commit();
                db.SaveAs(path, DwgVersion.Current);
            }
            return path;
        }

        public static List<Entity> Read(string path, string block = BlockTableRecord.ModelSpace)
        {
            // Database(false, true) starts empty and is filled by ReadDwgFile; block defaults to
            // the model space's name, and the list is built inside the transaction with each
            // entity opened for read.
            var db = new Database(false, true);
            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, false, "");
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var record = (BlockTableRecord)tr.GetObject(table[block], OpenMode.ForRead);
                return record.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
            }
        }
    }
}
