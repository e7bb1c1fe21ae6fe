/*
 * Runs the plug-in's code inside the test process. Open reads a drawing file and makes it the
 * active document, and calls into Common, ConfigManager and Helper then run against it. The
 * clipping test builds a drawing with Drawings.Make, supplies two corner points as command-line
 * text and checks the entities of the new file against hand-computed pieces. The settings test
 * runs ConfigManager in a fresh AppDomain whose base folder lacks ConfigManager.json and passes
 * what it saw back through AppDomain data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcadStandIn;
using AutoCAD.Service;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadPin1;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyvoZa.Tests
{
    /// <summary>The plug-in's public calls and its rules, run in this process on a drawing of the AutoCAD stand-in.</summary>
    public class InProcessTests
    {
        /// <summary>
        /// Reads the file into a Database with no document of its own, then wraps it in a Document
        /// set as MdiActiveDocument, so code that asks for the active document works on this
        /// drawing.
        /// </summary>
        private static Document Open(string path)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, false, "");
            return Application.DocumentManager.MdiActiveDocument = new Document(db);
        }

        [Fact]
        public void ClipWritesWhatLiesInsideAndTheClippedPieces()
        {
            string folder = Acad.NewFolder();
            var pipe = new Polyline { Layer = "管道" };
            foreach (var (x, y) in new[] { (-2.0, 2.0), (4.0, 2.0), (4.0, 12.0), (6.0, 12.0), (6.0, 8.0) })
                pipe.AddVertexAt(pipe.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
            var doc = Open(Drawings.Make(Path.Combine(folder, "site.dwg"),
                new Line(new Point3d(1, 1, 0), new Point3d(4, 2, 0)),
                new Line(new Point3d(-5, 0, 0), new Point3d(5, 10, 0)),
                new Circle { Center = new Point3d(10, 5, 0), Radius = 2 },
                new Arc(new Point3d(5, 5, 0), 2, 0, Math.PI),
                new Arc(new Point3d(5, 9, 0), 2, 0, Math.PI),
                pipe,
                new Line(new Point3d(20, 20, 0), new Point3d(30, 30, 0))));

            // The points come in the order 10,0 then 0,10, neither of which is the lower-left
            // corner, so the expected pieces below assume GetMinAndMaxPoinmt yields the box
            // (0,0)-(10,10); a space after each point ends that input as Enter would.
            CommandLine.Send("10,0 0,10 ");
            Assert.True(Common.GetDrawingPath());
            var corners = Common.GetMinAndMaxPoinmt(doc);
            string clipped = Common.GetTrimmingDwg(corners, doc);

            // The clipped file is written next to the source as its name plus "_Trimming_" and 32
            // hex digits.
            Assert.Matches("^site_Trimming_[0-9a-f]{32}\\.dwg$", Path.GetFileName(clipped));
            Assert.Equal(folder, Path.GetDirectoryName(clipped));
            var entities = Drawings.Read(clipped);
            // Worked cases: the line from (-5,0) to (5,10) meets x=0 at y=5. The circle at (10,5)
            // keeps its left half, π/2 to 3π/2 (1.571 to 4.712). The arc at (5,9) reaches y=11,
            // and 9+2·sinθ ≤ 10 holds only for θ ≤ π/6 (0.524) or θ ≥ 5π/6 (2.618), so it splits
            // into two arcs. The polyline leaves through y=10 at x=4 and returns at x=6, giving
            // two pieces. The line from (20,20) to (30,30) lies outside and is dropped.
            Assert.Equal(new[]
            {
                "Line (1,1)-(4,2)", "Line (0,5)-(5,10)", "Arc (10,5) 1.571-4.712", "Arc (5,5) 0-3.142",
                "Arc (5,9) 0-0.524", "Arc (5,9) 2.618-3.142", "Polyline 管道 (0,2) (4,2) (4,10)", "Polyline 管道 (6,10) (6,8)",
            }, entities.Select(e =>
                e is Line l ? $"Line ({l.StartPoint.X},{l.StartPoint.Y})-({l.EndPoint.X},{l.EndPoint.Y})"
                : e is Arc a ? $"Arc ({a.Center.X},{a.Center.Y}) {Math.Round(a.StartAngle, 3)}-{Math.Round(a.EndAngle, 3)}"
                : e is Polyline p ? $"Polyline {p.Layer} " + string.Join(" ", Enumerable.Range(0, p.NumberOfVertices).Select(i => $"({p.GetPoint3dAt(i).X},{p.GetPoint3dAt(i).Y})"))
                : e.GetType().Name));
            // The open drawing still holds its 7 source entities, so clipping only writes the new
            // file.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
                Assert.Equal(7, ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead)).Cast<ObjectId>().Count());
        }

        [Fact]
        public void SettingsAreWrittenWithTheDefaultsAndSwitchOnlyToListedEnvironments()
        {
            string folder = Acad.NewFolder();
            // Every file except ConfigManager.json is copied, so ConfigManager in the new domain
            // starts with no settings file and must write its defaults.
            foreach (var file in Directory.GetFiles(Acad.Bin).Where(f => Path.GetFileName(f) != "ConfigManager.json"))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // A new AppDomain gives ConfigManager fresh static state and makes folder its base
            // directory; results cross back only through SetData/GetData, since DoCallBack runs a
            // static method there.
            var domain = AppDomain.CreateDomain("settings", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                domain.DoCallBack(ReadSettings);
                // Expected: the environment list in order, then production's AIGCApi, then
                // development's after the switch. Switching to the unlisted "nowhere" leaves
                // development both current and in effect.
                Assert.Equal(new[]
                {
                    "production,development,local",
                    "https://api-aigc.designcloud.example",
                    "http://api.devserver.example",
                    "http://api.devserver.example development",
                }, ((string)domain.GetData("seen")).Split('\n'));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
            // curEnv is still production although the domain switched to development, so the
            // switches didn't change this file.
            var written = JObject.Parse(File.ReadAllText(Path.Combine(folder, "ConfigManager.json")));
            Assert.Equal("production", (string)written["curEnv"]);
            Assert.Equal("https://work.designcloud.example", (string)written["environments"]["production"]["Login"]);
        }

        /// <summary>Read with no drawing open, as when the plug-in is loaded before one is.</summary>
        private static void ReadSettings()
        {
            // Reads the settings before any document is made active in that domain.
            var seen = new List<string> { string.Join(",", ConfigManager.GetAvailableEnvironments()), ConfigManager.AIGCApi };
            ConfigManager.SwitchEnvironment("development");
            seen.Add(ConfigManager.AIGCApi);
            ConfigManager.SwitchEnvironment("nowhere");
            seen.Add(ConfigManager.AIGCApi + " " + ConfigManager.GetCurrentEnvironments());
            AppDomain.CurrentDomain.SetData("seen", string.Join("\n", seen));
        }

        [Fact]
        public void AClockwiseArcRunsFromItsEndToItsStart()
        {
            // Worked case: the centre is the origin, the start (0,5) lies at π/2 and the end (5,0)
            // at 0. Running clockwise from start to end covers the same span as counterclockwise
            // from end to start, so StartAngle is 0, EndAngle is π/2 and the radius is 5; the end
            // angle is rounded to 9 places before comparing.
            var arc = (Arc)Helper.CreateArcData(new DArc
            {
                Center = new DPoint(), Start = new DPoint { X = 0, Y = 5 }, End = new DPoint { X = 5, Y = 0 }, IsClockWise = true,
            });
            Assert.Equal((0.0, Math.Round(Math.PI / 2, 9), 5.0), (arc.StartAngle, Math.Round(arc.EndAngle, 9), arc.Radius));
        }
    }
}
