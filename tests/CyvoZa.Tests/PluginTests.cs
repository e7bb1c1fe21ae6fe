/*
 * Each test starts a local design service on port 5088, backed by a temporary store folder, and
 * builds a small drawing in a temporary home. It then drives the plug-in's commands through Acad
 * by typing command names and points and waiting for console messages. Page acts as the web page's
 * end of a message channel: it sends text and reads one reply at a time. The tests check the
 * printed URLs by decoding their sign parameter. They also check the files the service receives,
 * the user file BeesUserInfo.json and the entities in the saved drawing. Parallel runs are
 * disabled because every test binds the same fixed port.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RC4Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvoZa.Tests
{
    /// <summary>The plug-in's jobs, run in the AutoCAD stand-in beside the design service's replacement.</summary>
    public sealed class PluginTests : IDisposable
    {
        private const string Login = "http://127.0.0.1:5088/login/#/login?patternType=1&timestack=";
        private const string Design = "http://127.0.0.1:5088/design/#/UploadFiles?sign=";
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own empty home and store
        /// folders.
        /// </summary>
        private readonly string _home = Acad.NewFolder();
        private readonly string _store = Acad.NewFolder();
        private readonly DesignService _service;
        private readonly string _drawing;

        public PluginTests()
        {
            // Files uploaded for project 1 land in _store/1 and are addressed as base URL plus
            // "1/", which the p2dUrl checks rely on.
            _service = new DesignService(_store, "http://127.0.0.1:5088/");
            _service.Start();
            // The selection window 0,0 to 13,13 takes three of these five entities. The first line
            // lies inside it. The second line crosses it at y=2. The circle spans 10.5 to 13.5 and
            // so crosses the corner. The arc's upper half spans y 20 to 23 and stays out, as does
            // the last line. Hence the expected count of 3.
            _drawing = Drawings.Make(Path.Combine(_home, "plan.dwg"),
                new Line(new Point3d(1, 1, 0), new Point3d(5, 5, 0)),
                new Line(new Point3d(8, 2, 0), new Point3d(30, 2, 0)),
                new Arc(new Point3d(20, 20, 0), 3, 0, Math.PI),
                new Circle { Center = new Point3d(12, 12, 0), Radius = 1.5 },
                new Line(new Point3d(40, 40, 0), new Point3d(50, 50, 0)));
        }

        /// <summary>
        /// Stopping the service frees port 5088 for the next test.
        /// </summary>
        public void Dispose() => _service.Stop();

        /// <summary>
        /// The token belongs to user u42 and expires one hour after the test instance is built.
        /// </summary>
        private readonly string Valid = Acad.Token("u42", DateTimeOffset.UtcNow.AddHours(1));

        /// <summary>The decoded sign of a design-page URL.</summary>
        private static string Sign(string url) => RC4Helper.RC4Decrypt(HttpUtility.UrlDecode(url.Substring(url.IndexOf("sign=") + 5)));

        [Fact]
        public void LoadRestoresTheSavedUserAndListens()
        {
            // A saved, unexpired user lets the command go straight to the design page without a
            // login step.
            Acad.SaveUser(_home, "张三", Valid);
            using (var acad = new Acad(_drawing, _home))
            using (new Page())
            {
                acad.Type("SelectArea", "0,0", "13,13", "HVAC");
                acad.WaitFor("✅ 暖通空调操作完成");
                Assert.DoesNotContain("CefSharp 初始化失败", acad.Output, StringComparison.Ordinal);
                Assert.DoesNotContain(Login, acad.Output, StringComparison.Ordinal);
                // Only the first ": " is split on, so the colons inside the URL itself stay in the
                // second part.
                string url = acad.Output.Split('\n').Single(l => l.Contains(Design)).Split(new[] { ": " }, 2, StringSplitOptions.None)[1].Trim();
                // HVAC maps to ParkingType=36 here; only the first 20 characters of the token are
                // compared.
                Assert.StartsWith("ParkingType=36&patternType=1&PNo=1&Uid=u42&Token=" + Valid.Substring(0, 20), Sign(url));
            }
        }

        [Fact]
        public void SelectAreaTakesWhatCrossesTheWindowAndEscTakesNothing()
        {
            using (var acad = new Acad(_drawing, _home))
            {
                // An Escape in place of the second corner leaves the selection empty. The
                // following FireSprinkler command must then fail with the ❌ message and print no 🌐
                // URL.
                acad.Type("SelectArea", "0,0", "\x1b", "FireSprinkler");
                acad.WaitFor("❌ 请点击插件的「选区」功能");
                Assert.DoesNotContain("🌐", acad.Output, StringComparison.Ordinal);
                // With both corners given, the three entities crossing the window are selected.
                acad.Type("SelectArea", "0,0", "13,13");
                acad.WaitFor("✅ 已选择 3 个对象");
            }
        }

        [Fact]
        public void LoginFromThePageResumesTheWaitingCommand()
        {
            using (var acad = new Acad(_drawing, _home))
            using (var page = new Page())
            {
                // No user is saved, so the command prints the login URL and waits for the page.
                acad.Type("SelectArea", "0,0", "13,13", "FireSprinkler");
                acad.WaitFor("🌐 GallaTia: " + Login);

                // The reply to "ping" is the JSON string "pong", quotes included.
                page.Send("ping");
                Assert.Equal("\"pong\"", page.Next());
                // Text that is not JSON draws an error reply, and the channel keeps working for
                // the login message that follows.
                page.Send("no json");
                Assert.Contains("\"type\":\"error\"", page.Next(), StringComparison.Ordinal);

                page.Send(JsonConvert.SerializeObject(new { user = "张三", token = Valid }));
                var message = JObject.Parse(page.Next());
                Assert.Equal("url", (string)message["type"]);
                string sign = Sign((string)message["url"]);
                Assert.StartsWith(Design, (string)message["url"]);
                // FireSprinkler maps to ParkingType=31. The full token is passed, and p2dUrl
                // points at the trimmed drawing uploaded to the service.
                Assert.StartsWith($"ParkingType=31&patternType=1&PNo=1&Uid=u42&Token={Valid}&p2dUrl=http://127.0.0.1:5088/1/plan_Trimming_", sign);
                acad.WaitFor("✅ 消防喷淋操作完成");

                string uploaded = Directory.GetFiles(Path.Combine(_store, "1"), "plan_Trimming_*.dwg").Single();
                // The upload holds exactly the three entities taken by the window.
                Assert.Equal(3, Drawings.Read(uploaded).Count);
                Assert.Contains("张三", File.ReadAllText(Path.Combine(_home, "BeesUserInfo.json")), StringComparison.Ordinal);
            }
        }

        [Fact]
        public void AnExpiredTokenLogsOutAndAsksToLogIn()
        {
            // The saved token expired an hour ago, so the command must clear the user and fall
            // back to the login URL.
            Acad.SaveUser(_home, "张三", Acad.Token("u42", DateTimeOffset.UtcNow.AddHours(-1)));
            using (var acad = new Acad(_drawing, _home))
            {
                acad.Type("SelectArea", "0,0", "13,13", "GasExtinguishing");
                acad.WaitFor("🌐 GallaTia: " + Login);
                Assert.Contains("Token已过期，请重新登录", acad.Output, StringComparison.Ordinal);
                Assert.DoesNotContain("张三", File.ReadAllText(Path.Combine(_home, "BeesUserInfo.json")), StringComparison.Ordinal);
            }
        }

        [Fact]
        public void SaveFromThePageInsertsTheProjectsDrawing()
        {
            Acad.SaveUser(_home, "张三", Valid);
            using (var acad = new Acad(_drawing, _home))
            using (var page = new Page())
            {
                acad.Type("SelectArea", "0,0", "13,13", "HVAC");
                acad.WaitFor("✅ 暖通空调操作完成");
                // Backdating the upload by a minute makes result.dwg, written next, the newest
                // .dwg in store/1.
                File.SetLastWriteTimeUtc(Directory.GetFiles(Path.Combine(_store, "1"), "*.dwg").Single(), DateTime.UtcNow.AddMinutes(-1));
                // Each text entity carries something the insert must normalise. The DBText has
                // zero height and a non-standard style. The MText has inline font, height and
                // paragraph codes.
                Drawings.Make(Path.Combine(_store, "1", "result.dwg"),
                    new DBText { TextString = "喷头", Position = new Point3d(2, 2, 0), Height = 0, TextStyleName = "Fancy" },
                    new MText { Contents = "{\\fSimSun|b0|i0|c134|p2;\\H2.5x;喷淋}系统\\P说明", TextHeight = 3 },
                    new Line(new Point3d(0, 0, 0), new Point3d(3, 0, 0)));

                page.Send("{\"save\":\"1\"}");
                acad.WaitFor("🔧 插入CAD成功");

                var inserted = acad.SaveAndRead(_drawing).OfType<BlockReference>().Single();
                // The saved drawing is inserted as one block named after the file, at the origin.
                Assert.Equal(("result", 0.0, 0.0), (inserted.Name, inserted.Position.X, inserted.Position.Y));
                var text = Drawings.Read(_drawing, "result").OfType<DBText>().Single();
                // The style falls back to Standard, and the zero height becomes 2.5.
                Assert.Equal(("Standard", 2.5), (text.TextStyleName, text.Height));
                // Inline codes are stripped, and the \P paragraph break becomes a newline.
                Assert.Equal("喷淋系统\n说明", Drawings.Read(_drawing, "result").OfType<MText>().Single().Contents);
                // Nothing may be left behind in the download folder after the insert.
                Assert.Empty(Directory.GetFiles(Path.Combine(_home, "AutoCAD_Downloads")));
            }
        }

        [Fact]
        public void SaveToAutoCadDrawsTheServiceData()
        {
            Acad.SaveUser(_home, "张三", Valid);
            // The service exposes one layer definition whose colour, width and linetype the drawn
            // pipe line must pick up.
            File.WriteAllText(Path.Combine(_store, "layers.json"), JsonConvert.SerializeObject(new[]
            {
                new { LayerName = "喷淋-管道", LayerColor = "255,0,0", LineWidth = 0.35, LayerLineTypeName = "DASH" },
            }));
            Directory.CreateDirectory(Path.Combine(_store, "blocks"));
            Drawings.Make(Path.Combine(_store, "blocks", "sprinkler.dwg"), new Circle { Center = new Point3d(0, 0, 0), Radius = 1 });
            using (var acad = new Acad(_drawing, _home))
            {
                acad.Type("SelectArea", "0,0", "13,13", "HVAC");
                acad.WaitFor("✅ 暖通空调操作完成");
                // The service data holds two pipe curves (a line and an arc), one block placement
                // and two labels: an aligned dimension and a plain text.
                File.WriteAllText(Path.Combine(_store, "1", "ServiceData.json"), JsonConvert.SerializeObject(new
                {
                    PipeCurveInfos = new object[]
                    {
                        new { CurveType = 0, LayerName = "喷淋-管道", PipeCurveJson = JsonConvert.SerializeObject(new { Start = new { X = 0, Y = 0 }, End = new { X = 10, Y = 0 } }) },
                        new { CurveType = 1, LayerName = "喷淋-管道", PipeCurveJson = JsonConvert.SerializeObject(new { Center = new { X = 0, Y = 0 }, Start = new { X = 5, Y = 0 }, End = new { X = 0, Y = 5 } }) },
                    },
                    PositionDatas = new[]
                    {
                        new { DwgPath = "http://127.0.0.1:5088/blocks/sprinkler.dwg", DPoint = new { X = 3, Y = 4, Z = 0 }, layer = "喷淋-喷头", Rotation = 0.5, ScaleX = 2.0, ScaleY = 0.0, ScaleZ = 0.0 },
                    },
                    AutoLabelDatas = new[]
                    {
                        new { PositionJson = JsonConvert.SerializeObject(new[] { new { Start = new { X = 0, Y = 0 }, End = new { X = 10, Y = 0 }, Fall = new { X = 5, Y = 2 }, Text = "DN100", LayerName = "喷淋-标注" } }) },
                        new { PositionJson = JsonConvert.SerializeObject(new { Value = "喷淋系统", Position = new { X = 2, Y = 3 }, Height = 300, Layer = "喷淋-文字" }) },
                    },
                }));

                acad.Type("SaveToAutoCad");
                acad.WaitFor("✅ 保存操作成功");
                var drawn = acad.SaveAndRead(_drawing);
                var line = drawn.OfType<Line>().Single(l => l.Layer == "喷淋-管道");
                // A width of 0.35 comes out as LineWeight040, and the linetype name DASH comes out
                // as DASHED.
                Assert.Equal(("255,0,0", LineWeight.LineWeight040, "DASHED"), (line.Color.ToString(), line.LineWeight, line.Linetype));
                var arc = drawn.OfType<Arc>().Single(a => a.Layer == "喷淋-管道");
                // The arc has centre 0,0, start 5,0 and end 0,5, which gives radius 5, start angle
                // 0 and end angle π/2. The end angle is rounded to 9 places to absorb
                // floating-point error.
                Assert.Equal((5.0, 0.0, Math.Round(Math.PI / 2, 9)), (arc.Radius, arc.StartAngle, Math.Round(arc.EndAngle, 9)));
                var block = drawn.OfType<BlockReference>().Single();
                // ScaleY and ScaleZ of 0 come out as Y equal to X (2.0) and Z equal to 1.0.
                Assert.Equal(("sprinkler", 3.0, 4.0, "喷淋-喷头", 0.5, 2.0, 2.0, 1.0),
                    (block.Name, block.Position.X, block.Position.Y, block.Layer, block.Rotation, block.ScaleFactors.XFactor, block.ScaleFactors.YFactor, block.ScaleFactors.ZFactor));
                var label = drawn.OfType<AlignedDimension>().Single();
                Assert.Equal(("DN100", "喷淋-标注", 350.0), (label.DimensionText, label.Layer, label.Dimtxt));
                var note = drawn.OfType<DBText>().Single();
                Assert.Equal(("喷淋系统", "喷淋-文字", 3.0), (note.TextString, note.Layer, note.Position.Y));

                // A second SaveToAutoCad after a fresh selection must report the ❌ save failure.
                acad.Type("SelectArea", "0,0", "13,13", "HVAC", "SaveToAutoCad");
                acad.WaitFor("❌ 保存操作失败");
            }
        }

        [Fact]
        public void LogoutForgetsTheUser()
        {
            Acad.SaveUser(_home, "张三", Valid);
            using (var acad = new Acad(_drawing, _home))
            {
                acad.Type("Logout");
                acad.WaitFor("🚪 执行退出登录操作");
                // Logout removes the user from the user file, so the next command asks for login
                // again.
                Assert.DoesNotContain("张三", File.ReadAllText(Path.Combine(_home, "BeesUserInfo.json")), StringComparison.Ordinal);
                acad.Type("SelectArea", "0,0", "13,13", "ElectricalFire");
                acad.WaitFor("🌐 GallaTia: " + Login);
            }
        }

        [Fact]
        public void OpenUserGuideHandsTheGuideToTheSystem()
        {
            using (var acad = new Acad(_drawing, _home))
            {
                // The window 0,0 to 1,1 touches the first line's start point at 1,1, so the
                // message without a count is enough. The two negative checks show that
                // OpenUserGuide was recognised and did not fail.
                acad.Type("OpenUserGuide", "SelectArea", "0,0", "1,1");
                acad.WaitFor("✅ 已选择");
                Assert.DoesNotContain("未知命令", acad.Output, StringComparison.Ordinal);
                Assert.DoesNotContain("❌", acad.Output, StringComparison.Ordinal);
            }
        }
    }
}
