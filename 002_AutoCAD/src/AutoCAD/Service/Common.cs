/*
 * Static service hub of an AutoCAD plugin: it captures a user selection, writes it to a temporary
 * DWG, uploads it, and opens a browser window on the returned project, logging in first when no
 * token is held. OpenFormOrLogin drives the flow. When there is no token, it stores the request in
 * the pending fields and opens a login page, and the AccessToken setter resumes the request once a
 * non-empty token arrives. OpenTargetForm then chains project creation, DWG export, upload and URL
 * building, each step returning null or false to stop. Server results are written into model space
 * inside one transaction and left as the implied selection. State is shared through static
 * properties, so GetSelect or GetDrawingPath must run before the methods that read SelectedIds or
 * FileName.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AutoCAD.Service.Data;
using CadPin1;
using CefSharp;
using CefSharp.WinForms;
using Microsoft.Win32;
using MultipartDataMediaFormatter.Infrastructure;
using MyAutoCADPlugin;
using static MyAutoCADPlugin.RibbonManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RC4Example;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows.Forms;

namespace AutoCAD.Service
{
    public class Common
    {
        /// <summary>
        /// Backing field for AccessToken; within this class it is assigned only through the
        /// property setter, so every change passes through the resume check.
        /// </summary>
        private static string _accessToken;

        /// <summary>
        /// True while a login browser window is up or a resumed command is running; BuildAndOpenUrl
        /// reads it to choose between opening a new form and sending the URL over the WebSocket
        /// server.
        /// </summary>
        private static bool _isLoginWindowOpen = false;

        // 用于保存当前命令的上下文和回调
        private static Action<bool> _currentCommandCallback;

        /// <summary>
        /// Parking type of the command waiting for login, null when nothing is pending; it is set
        /// and cleared together with _pendingDoc and _currentCommandCallback.
        /// </summary>
        private static int? _pendingParkingType;

        /// <summary>
        /// Document the waiting command will export from once a token arrives.
        /// </summary>
        private static Document _pendingDoc;

        /// <summary>
        /// Object ids captured by GetSelect and consumed by GetSelectEntityV2, which clears them on
        /// every exit; CreateDwgAndP2d clears them again after the upload.
        /// </summary>
        public static ObjectIdCollection SelectedIds { get; set; } = new ObjectIdCollection();

        /// <summary>
        /// Path of the active drawing, set by GetDrawingPath; GetTrimmingDwg and GetSelectEntity
        /// derive their output names from it, so it must be set before they run.
        /// </summary>
        public static string FileName { get; set; }
        /// <summary>
        /// Current project number; OpenTargetForm sets it from CreateSubProject, and it is sent
        /// with uploads, data fetches and the encrypted URL.
        /// </summary>
        public static string PNo { get; set; }
        /// <summary>
        /// Filled from the token's UserId claim by CreateLockInfo and CheckLockInfo; Logout resets
        /// it to an empty string.
        /// </summary>
        public static string Uid { get; set; }
        public static string AccessToken
        {
            get => _accessToken;
            set
            {
                // Assigning the same value again does nothing, so repeating a token cannot re-run
                // the pending command.
                if (_accessToken != value)
                {
                    // The field is updated before ExecutePendingCommand runs, so CheckLockInfo
                    // inside the resumed flow already sees the new token.
                    _accessToken = value;
                    // 只有在有回调等待时才执行命令
                    if (!string.IsNullOrEmpty(value) && _currentCommandCallback != null)
                    {
                        // The resumed command runs synchronously on whichever thread assigned the
                        // token, before the setter returns.
                        ExecutePendingCommand();
                    }
                }
            }
        }
        /// <summary>
        /// The one browser window currently tracked; CreateForm replaces it, and the
        /// SaveAndCloseForm methods close it and set it to null.
        /// </summary>
        public static Form form { get; set; }
        public static string Url { get; set; }

        public static string UserName { get; set; }

        /// <summary>
        /// Path of the DWG last written by GetSelectEntityV2; empty until the first export.
        /// </summary>
        public static string OutputDwg { get; set; } = string.Empty;

        /// <summary>
        /// Drawing path recorded when GetSelect captures objects; SaveAndCloseFormEx sends it to
        /// the server as FilePath.
        /// </summary>
        public static string CurrentFileName { get; set; }

        /// <summary>
        /// Replaced wholesale by GetAllLayerInfos.
        /// </summary>
        public static List<TemplateLayer> TemplateLayers = new List<TemplateLayer>();

        /// <summary>
        /// SaveAndCloseFormEx deletes the file at this path when it exists and then resets the path
        /// to empty.
        /// </summary>
        public static string DownDwgPath { get; set; }

        /// <summary>
        /// 用户手册地址
        /// </summary>
        public static string UserGuideUrl { get; set; } = "https://www.plugin-guide.example/plugin/?utm_source=autocad";


        //获取文件路径和名字
        public static bool GetDrawingPath()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            // 获取图纸路径和图纸名字
            FileName = db.Filename;
            // FileInfo only inspects the path here. The result reports whether the drawing's
            // folder exists on disk, and FileName stays set even when false is returned.
            FileInfo fi = new FileInfo(FileName);

            if (!fi.Directory.Exists)
            {
                return false;
            }


            return true;
        }

        // 获取选区矩形角点
        public static List<Point3d> GetMinAndMaxPoinmt(Document doc)
        {
            Editor editor = doc.Editor;
            // Stays empty when either prompt is cancelled, so callers must check Count before
            // indexing.
            var points = new List<Point3d>();
            // 1. 获取第一个角点
            PromptPointResult result1 = editor.GetPoint("\n指定矩形第一个角点: ");
            if (result1.Status != PromptStatus.OK)
            {
                doc.SendStringToExecute("\x1b", true, false, false); // 发送 Esc 键到命令行，确认执行
                return points;
            }
            Point3d corner1 = result1.Value;

            // 2. 获取对角点
            PromptPointResult result2 = editor.GetCorner("\n指定对角点: ", corner1);
            // GetCorner rubber-bands a rectangle from the first point, so the second pick is taken
            // as the opposite corner.
            if (result2.Status != PromptStatus.OK)
            {
                doc.SendStringToExecute("\x1b", true, false, false); // 发送 Esc 键到命令行，确认执行
                return points;
            }

            Point3d corner2 = result2.Value;
            // 计算最小和最大坐标
            Point3d minPoint = new Point3d(
         Math.Min(corner1.X, corner2.X),
         Math.Min(corner1.Y, corner2.Y),
         Math.Min(corner1.Z, corner2.Z)
     );

            // Each axis is normalised on its own, so pick order does not matter: corners (10,5,0)
            // and (2,8,0) give a minimum of (2,5,0) and a maximum of (10,8,0).
            Point3d maxPoint = new Point3d(
                Math.Max(corner1.X, corner2.X),
                Math.Max(corner1.Y, corner2.Y),
                Math.Max(corner1.Z, corner2.Z)
            );


            // Order is fixed: index 0 is the minimum and index 1 the maximum, as GetTrimmingDwg
            // expects.
            points.Add(minPoint);
            points.Add(maxPoint);

            return points;
        }

        /// <summary>
        /// 获取裁剪DWG
        /// </summary>
        /// <param name="point3Ds"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static string GetTrimmingDwg(List<Point3d> point3Ds, Document doc)
        {
            // The output sits beside the source drawing with a 32-hex-digit GUID suffix, e.g.
            // C:\a\plan.dwg becomes C:\a\plan_Trimming_<guid>.dwg, so repeated exports do not
            // overwrite each other.
            string trimmedFilePath = Path.Combine(
                Path.GetDirectoryName(FileName),
                Path.GetFileNameWithoutExtension(FileName) + "_Trimming_" + Guid.NewGuid().ToString("N") + Path.GetExtension(FileName));

            // Needs at least two points; point3Ds[0] and point3Ds[1] are taken as the clip
            // rectangle's corners, in the min/max order GetMinAndMaxPoinmt produces.
            CadPin1.CadGeometryOprate.ClipToNewFileV2(doc.Database, point3Ds[0], point3Ds[1], false, trimmedFilePath);

            return trimmedFilePath;
        }
        //获取选择的实体
        public static string GetSelectEntity(Document doc)
        {
            // The name is built from FileName the same way as in GetTrimmingDwg, before any
            // prompt, so FileName must already be set.
            string trimmedFilePath = Path.Combine(
    Path.GetDirectoryName(FileName),
    Path.GetFileNameWithoutExtension(FileName) + "_Trimming_" + Guid.NewGuid().ToString("N") + Path.GetExtension(FileName));
            // 获取当前文档和数据库
            Database db = doc.Database;


            Editor ed = doc.Editor;

            try
            {
                // 获取用户选择的对象 ID
                PromptSelectionResult selectionResult = ed.GetSelection();
                // Escape is sent straight after the prompt whatever its outcome, including a
                // successful pick.
                doc.SendStringToExecute("\x1b", true, false, false); // 发送 Esc 键到命令行，确认执行
                if (selectionResult.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\n未选择任何对象。");
                    return null;
                }

                ObjectIdCollection selectedIds = new ObjectIdCollection(selectionResult.Value.GetObjectIds());

                if (selectedIds.Count == 0)
                {
                    return null;
                }

                // 创建目标 DWG 数据库
                using (Database targetDb = new Database(true, true))
                {
                    // 使用事务和 IdMapping 复制对象
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            // 使用 Wblock 方法复制选择的对象，包括所有子对象
                            // 使用点 (0,0,0) 作为参考点
                            Point3d insertionPoint = new Point3d(0, 0, 0);

                            // 使用 Wblock 方法，这样可以正确处理引用和复制所有子对象
                            // DuplicateRecordCloning.Replace 表示替换目标数据库中同名对象
                            db.Wblock(targetDb, selectedIds, insertionPoint, DuplicateRecordCloning.Replace);

                            // The copy runs inside this transaction; any exception aborts it, and
                            // the method returns null without writing a file.
                            tr.Commit();
                        }
                        catch (System.Exception ex)
                        {
                            tr.Abort();
                            ed.WriteMessage($"\n事务错误: {ex.Message}");
                            return null;
                        }
                    }

                    string directory = Path.GetDirectoryName(trimmedFilePath);
                    // A path with no directory part, or a folder that already exists, skips
                    // creation.
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    // Saved in the running AutoCAD's current DWG format; targetDb is disposed when
                    // the using block ends.
                    targetDb.SaveAs(trimmedFilePath, DwgVersion.Current);

                    ed.WriteMessage($"\n选择的对象已保存到: {trimmedFilePath}");
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n错误: " + ex.Message);
                return null;
            }

            return trimmedFilePath;
        }

        // 无界面方法：选择并输出DWG文件
        public static bool GetSelectEntityV2(Document doc)
        {
            // 获取当前文档和数据库
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // There is no prompt here: it exports whatever GetSelect left in SelectedIds.
            try
            {

                // 创建目标 DWG 数据库
                using (Database targetDb = new Database(true, true))
                {
                    //使用事务和 IdMapping 复制对象
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            //使用 Wblock 方法复制选择的对象，包括所有子对象
                            //使用点 (0,0,0) 作为参考点
                            Point3d insertionPoint = new Point3d(0, 0, 0);

                            //使用 Wblock 方法，这样可以正确处理引用和复制所有子对象
                            //DuplicateRecordCloning.Replace 表示替换目标数据库中同名对象
                            db.Wblock(targetDb, SelectedIds, insertionPoint, DuplicateRecordCloning.Replace);

                            tr.Commit();
                        }
                        catch (System.Exception ex)
                        {
                            tr.Abort();
                            ed.WriteMessage($"\n事务错误: {ex.Message}");
                            // SelectedIds is cleared on this and every other exit, so one capture
                            // serves exactly one export.
                            SelectedIds.Clear();
                            return false;
                        }
                    }

                    // 保存文件
                    OutputDwg = Path.Combine(
                    Path.GetDirectoryName(db.Filename),
                    Path.GetFileNameWithoutExtension(db.Filename) + "_Trimming_" + Guid.NewGuid().ToString("N") + Path.GetExtension(db.Filename));

                    // The name derives from db.Filename rather than FileName, so GetDrawingPath is
                    // not needed; OutputDwg is assigned before saving so that CreateDwgAndP2d can
                    // read it.
                    string directory = Path.GetDirectoryName(OutputDwg);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    targetDb.SaveAs(OutputDwg, DwgVersion.Current);

                    ed.WriteMessage($"\n选择的对象已保存到: {OutputDwg}");
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n错误: " + ex.Message);
                SelectedIds.Clear();
                return false;
            }
            SelectedIds.Clear();
            return true;
        }

        //获取选择的实体
        public static void GetSelect(Document doc)
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;
            try
            {
                // Two picks define a crossing window; cancelling either pick returns without
                // touching SelectedIds.
                PromptPointResult pPtRes1 = ed.GetPoint("\n请选择第一个角点: ");
                if (pPtRes1.Status != PromptStatus.OK)
                    return;

                Point3d pt1 = pPtRes1.Value;

                PromptPointResult pPtRes2 = ed.GetCorner("\n请选择对角点: ", pt1);
                if (pPtRes2.Status != PromptStatus.OK)
                    return;

                Point3d pt2 = pPtRes2.Value;

                // A crossing window takes objects inside or crossing the rectangle, in either pick
                // order.
                PromptSelectionResult psr = ed.SelectCrossingWindow(pt1, pt2);

                if (psr.Status == PromptStatus.OK)
                {
                    // Replaces the earlier capture rather than adding to it, and records the
                    // drawing it came from.
                    SelectedIds = new ObjectIdCollection(psr.Value.GetObjectIds());
                    CurrentFileName = db.Filename;
                    if (SelectedIds.Count > 0)
                    {
                        // Making the captured objects the implied selection keeps them highlighted
                        // as a pre-selection.
                        ed.SetImpliedSelection(psr.Value.GetObjectIds()); // 模拟预选
                        ed.WriteMessage($"\n✅ 已选择 {SelectedIds.Count} 个对象，请点击菜单栏的应用，如消防喷淋");

                    }
                }
                else
                {
                    // A failed or empty window discards any earlier capture.
                    SelectedIds.Clear();
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n❌ 选择出错: " + ex.Message);
            }



        }


        public static bool OpenUserGuide()
        {
            try
            {
                // Opens UserGuideUrl with the default handler; any failure to launch becomes
                // false.
                Process.Start(UserGuideUrl);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Exports the captured selection, uploads it and removes the local copy; returns the
        /// upload's result string or null.
        /// </summary>
        public static string CreateDwgAndP2d(Document doc)
        {
            // Stops on a failed export or when no output path was produced.
            if (!GetSelectEntityV2(doc) || OutputDwg == null || OutputDwg.Equals(""))
            {
                return null;
            }
            string uri = GenerateP2D(OutputDwg);
            SelectedIds.Clear();
            // The temporary DWG is deleted once GenerateP2D returns, whether or not it produced a
            // result.
            if (Directory.Exists(Path.GetDirectoryName(OutputDwg)))
            {
                File.Delete(OutputDwg);
            }
            if (string.IsNullOrEmpty(uri))
            {
                return null;
            }

            return uri;
        }

        //生成P2D
        public static string GenerateP2D(string dwg)
        {
            // The whole file is read into memory and sent as a binary part, with PNo and Uid as
            // form fields.
            HttpFile httpFile = new HttpFile();
            httpFile.FileName = Path.GetFileName(dwg);
            httpFile.MediaType = "application/octet-stream";
            httpFile.Buffer = System.IO.File.ReadAllBytes(dwg);
            var dic = new Dictionary<string, string>();
            dic.Add("PNo", Common.PNo);
            dic.Add("Uid", Common.Uid);
            ApiResponse<string> result = API.GenerateP2D(httpFile, dic);
            // -1 is the only failure code checked; any other code returns Data, which may itself
            // be null.
            if (result.Code == -1)
            {
                return null;
            }
            return result.Data;
        }

        /// <summary>
        /// 解析multipart/form-data响应
        /// </summary>
        /// <param name="multipartResponse"></param>
        /// <returns></returns>
        public static ApiResponse<string> ParseMultipartResponse(string multipartResponse)
        {
            // Fields that are not found keep their defaults.
            var result = new ApiResponse<string>();

            // Blank lines are dropped, so the line after a part header is taken as that part's
            // value: a header containing name="Code", a blank line, then 1 yields Code 1.
            var lines = multipartResponse.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();

                if (line.Contains("name=\"Code\""))
                {
                    // 下一行应该是 Code 的值
                    if (i + 1 < lines.Length)
                    {
                        // An unparseable value sets Code to 0, because TryParse writes 0 on
                        // failure; a later Code part overwrites an earlier one.
                        int.TryParse(lines[i + 1].Trim(), out int code);
                        result.Code = code;
                    }
                }
                else if (line.Contains("name=\"Data\""))
                {
                    // 下一行应该是 Data 的值
                    if (i + 1 < lines.Length)
                    {
                        // Only the first line of a multi-line Data value is kept.
                        result.Data = lines[i + 1].Trim();
                    }
                }
            }
            return result;
        }

        public static bool CreateLockInfo()
        {
            // Signs in with a fixed parameter set; the only output used is the returned access
            // token and its UserId claim.
            var parameters = new Dictionary<string, string>
            {
                { "account", "<ACCOUNT>" },
                { "password", "<PASSWORD>" }
            };
            var result = API.GetSignin(parameters);
            // Only a null response counts as a failure.
            if (result == null)
            {
                Console.WriteLine("登录失败");
                return false;
            }
            JObject payload = JwtDecoder.DecryptJWT(result.Data.AccessToken);
            // Setting AccessToken may resume a pending command before Uid is assigned below; the
            // resumed flow reads Uid again through CheckLockInfo.
            Common.AccessToken = result.Data.AccessToken;
            if (payload.TryGetValue("UserId", out JToken userId))
            {
                Common.Uid = userId.ToString();
            }

            return true;
        }

        public static bool CheckLockInfo()
        {
            try
            {
                if (string.IsNullOrEmpty(AccessToken))
                {
                    Console.WriteLine("登录失败");
                    return false;
                }
                // Refreshes Uid from the token's UserId claim; a token without that claim still
                // counts as valid.
                JObject payload = JwtDecoder.DecryptJWT(AccessToken);
                if (payload.TryGetValue("UserId", out JToken userId))
                {
                    Common.Uid = userId.ToString();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while decoding logs the user out, clearing the token and the saved
                // user data.
                Logout();
                return false;
            }

        }
        public static string BuildEncrypted(string data)
        {
            // Encrypts the whole query with RC4, URL-encodes the cipher text so it fits in a query
            // string, and returns it as a single sign parameter.
            return $"sign={HttpUtility.UrlEncode(RC4Helper.RC4Encrypt(data))}";
        }

        public static string CreateSubProject()
        {
            // Sends the current Uid and token; both must be set, as CheckLockInfo does in
            // OpenTargetForm, before calling.
            var parameters = new Dictionary<string, string>
            {
                { "PName", "新建项目" },
                { "CategoryId", "1" },
                { "BelongProjectNo", "guid" },
                { "Uid", Common.Uid },
                { "Token", Common.AccessToken }
            };
            var result = API.CreateSubProject(parameters);
            // -2 logs the user out and returns the REQUIRE_LOGIN sentinel, which lets
            // OpenTargetForm tell this case apart from other failures.
            if (result.Code == -2)
            {
                Logout();
                // Token过期，通知功能区切换到未登录状态
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n Token已过期，请重新登录");
                return "REQUIRE_LOGIN";
            }
            // -1 also logs out, but returns null.
            if (result.Code == -1)
            {
                Logout();
                return null;
            }
            // Data becomes the new PNo in OpenTargetForm.
            return result.Data;
        }
        /// <summary>
        /// 获取图层名称
        /// </summary>
        public static void GetAllLayerInfos()
        {
            // Replaces the whole list with the response's Data.
            TemplateLayers = API.GetAllLayerInfos(new Dictionary<string, string> { }).Data;
        }
        public static bool WriteDataToDwg()
        {
            bool isWritten = false;
            // Fetches what the server holds for the current PNo.
            var resData = API.GetServiceData(new Dictionary<string, string> { { "PNo", Common.PNo } });
            if (resData != null)
            {
                // Writes only when at least one of the three lists has items; a null list counts
                // as empty.
                if (resData.AutoLabelDatas?.Count > 0
                    || resData.PipeCurveInfos?.Count > 0
                    || resData.PositionDatas?.Count > 0)
                {
                    isWritten = WriteAllEntitiesOptimized(resData);
                }
            }
            return isWritten;
        }

        //保存数据到CAD，并关闭DF窗体
        public static bool SaveAndCloseForm()
        {
            bool isWritten = false;
            try
            {
                // The same fetch-and-write step as WriteDataToDwg, followed by closing the browser
                // window.
                var res = API.GetServiceData(new Dictionary<string, string> { { "PNo", Common.PNo } });
                if (res != null)
                {
                    if (res.AutoLabelDatas?.Count > 0
                        || res.PipeCurveInfos?.Count > 0
                        || res.PositionDatas?.Count > 0)
                    {
                        isWritten = WriteAllEntitiesOptimized(res);
                    }
                }

                if (form != null)
                {
                    // Close may be called from a non-UI thread, so closing and resetting form are
                    // marshalled onto the form's thread with a blocking Invoke.
                    if (form.InvokeRequired)
                    {

                        form.Invoke(new Action(() =>
                        {
                            form.Close();
                            form = null;
                        }));
                    }
                    else
                    {
                        // 如果在UI线程，直接更新
                        form.Close();
                        form = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the write or the close reports one message and returns whatever
                // isWritten held at that point.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n 插入CAD失败");
                return isWritten;
            }
            return isWritten;
        }

        //保存数据到CAD，并关闭DF窗体（从服务器获取）
        public static bool SaveAndCloseFormEx()
        {
            bool isWritten = false;
            try
            {
                // The server receives the project number and the source drawing path and returns a
                // path string in Data.
                var res = API.InsertCurrentDwgEx(new Dictionary<string, string> { { "PNo", Common.PNo }, { "FilePath", Common.CurrentFileName } });
                if (res != null && !string.IsNullOrEmpty(res.Data))
                {
                    string downPath = "";
                    // The server path prefix is mapped onto the InsertCad base and backslashes
                    // become slashes; in development, C:\iis\fileserver\a\b.dwg becomes InsertCad
                    // + /a/b.dwg. Environments other than production use the development mapping.
                    if (ConfigManager.GetCurrentEnvironments().Equals("production"))
                    {
                        downPath = ConfigManager.InsertCad + res.Data.Replace("\\\\10.206.12.2\\data\\cloud.file.v2\\", "/").Replace('\\', '/');
                    }
                    else if (ConfigManager.GetCurrentEnvironments().Equals("development"))
                    {
                        downPath = ConfigManager.InsertCad + res.Data.Replace("C:\\iis\\fileserver\\", "/").Replace('\\', '/');
                    }
                    else
                    {
                        downPath = ConfigManager.InsertCad + res.Data.Replace("C:\\iis\\fileserver\\", "/").Replace('\\', '/');
                    }
                    // The mapped location is passed to WriteAllEntitiesOptimizedEX as its file
                    // path.
                    isWritten = WriteAllEntitiesOptimizedEX(downPath);
                }
                // Removes any file left at DownDwgPath, even when nothing was inserted.
                if (File.Exists(DownDwgPath))
                {
                    File.Delete(DownDwgPath);
                    DownDwgPath = "";
                }
                if (form != null)
                {
                    if (form.InvokeRequired)
                    {
                        form.Invoke(new Action(() =>
                        {
                            form.Close();
                            form = null;
                            // Regen redraws the drawing so the inserted entities show once the
                            // window is closed.
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.Regen();
                        }));
                    }
                    else
                    {
                        form.Close();
                        form = null;
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.Regen();
                    }
                }
            }
            catch (Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n 插入CAD失败");
                return isWritten;
            }
            return isWritten;
        }

        /// <summary>
        /// Shape of the server data response; any of the three lists may be null, and the writers
        /// treat null as empty.
        /// </summary>
        public class ServiceDataResponse
        {
            public List<PipeCurveInfo> PipeCurveInfos { get; set; }
            public List<AutoLabelData> AutoLabelDatas { get; set; }
            public List<PositionData> PositionDatas { get; set; }
        }

        /// <summary>
        /// Writes every server entity into model space in one transaction, so a failure in any item
        /// aborts the whole batch.
        /// </summary>
        public static bool WriteAllEntitiesOptimized(ServiceDataResponse cadData)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            using (doc.LockDocument())
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // 创建下载目录
                        string tempDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                            "AutoCAD_Downloads");
                        // Component creation uses a download folder under the user's Documents
                        // directory, created on first use.
                        if (!Directory.Exists(tempDir))
                        {
                            Directory.CreateDirectory(tempDir);
                        }

                        // 获取可写的块表和模型空间
                        BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                        ObjectId modelSpaceId = SymbolUtilityServices.GetBlockModelSpaceId(db);
                        // Model space is opened for write once and shared by every helper call
                        // below.
                        BlockTableRecord ms = (BlockTableRecord)trans.GetObject(modelSpaceId, OpenMode.ForWrite);
                        // 保存所有已创建的实体ID
                        ObjectIdCollection createdEntityIds = new ObjectIdCollection();

                        // 创建管道曲线
                        foreach (var pipeCurveInfo in cadData.PipeCurveInfos ?? new List<PipeCurveInfo>())
                        {
                            // A null id means the helper created nothing and is skipped, so
                            // createdEntityIds holds only real entities.
                            ObjectId curveId = Helper.CreateCurveInAutoCAD(pipeCurveInfo, trans, ms, db);
                            if (curveId != ObjectId.Null)
                            {
                                createdEntityIds.Add(curveId);
                            }
                        }

                        // 创建组件
                        foreach (var positionData in cadData.PositionDatas ?? new List<PositionData>())
                        {
                            ObjectId componentId = Helper.CreateComponentInAutoCAD(positionData, trans, db, bt, tempDir, ms);
                            if (componentId != ObjectId.Null)
                            {
                                createdEntityIds.Add(componentId);
                            }
                        }


                        //创建批注
                        foreach (var autoLabelData in cadData.AutoLabelDatas ?? new List<AutoLabelData>())
                        {
                            // One label may produce several entities; a null or empty result adds
                            // none.
                            var labelIds = Helper.CreateLabelInAutoCAD(autoLabelData, db, trans, ms);
                            if (labelIds?.Count > 0)
                            {
                                foreach (ObjectId item in labelIds)
                                {
                                    createdEntityIds.Add(item);
                                }
                            }
                        }

                        // The commit happens before any selection, so the entities are part of the
                        // drawing before the editor receives their ids.
                        trans.Commit();

                        // 高亮显示所有创建的实体
                        if (createdEntityIds.Count > 0)
                        {
                            // 将 ObjectIdCollection 转换为 ObjectId[] 数组
                            ObjectId[] idsArray = new ObjectId[createdEntityIds.Count];
                            createdEntityIds.CopyTo(idsArray, 0);

                            // 发送整个数组给 SetImpliedSelection
                            doc.Editor.SetImpliedSelection(idsArray);
                        }


                        return true;
                    }
                    catch (Exception ex)
                    {

                        // Aborting discards every entity added in this call, not just the failing
                        // one.
                        doc.Editor.WriteMessage($"\n错误: {ex.Message}");
                        // 发生错误时中止事务
                        trans.Abort();
                        return false;
                    }
                }
            }


        }


        /// <summary>
        /// Inserts one component from FilePath; unlike WriteAllEntitiesOptimized, it returns false
        /// when nothing was created.
        /// </summary>
        public static bool WriteAllEntitiesOptimizedEX( string FilePath)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            using (doc.LockDocument())
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // 创建下载目录
                        string tempDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                            "AutoCAD_Downloads");
                        if (!Directory.Exists(tempDir))
                        {
                            Directory.CreateDirectory(tempDir);
                        }

                        // 获取可写的块表和模型空间
                        BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                        ObjectId modelSpaceId = SymbolUtilityServices.GetBlockModelSpaceId(db);
                        BlockTableRecord ms = (BlockTableRecord)trans.GetObject(modelSpaceId, OpenMode.ForWrite);
                        // 保存所有已创建的实体ID
                        ObjectIdCollection createdEntityIds = new ObjectIdCollection();

                        // 创建组件
                        ObjectId componentId = Helper.CreateComponentInAutoCAD(FilePath, trans, db, bt, tempDir, ms);
                        // Returning without Commit leaves the transaction to be disposed
                        // uncommitted, which discards its changes.
                        if (componentId != ObjectId.Null)
                        {
                            createdEntityIds.Add(componentId);
                        }
                        else return false;

                        trans.Commit();

                        // 高亮显示所有创建的实体
                        if (createdEntityIds.Count > 0)
                        {
                            // 将 ObjectIdCollection 转换为 ObjectId[] 数组
                            ObjectId[] idsArray = new ObjectId[createdEntityIds.Count];
                            createdEntityIds.CopyTo(idsArray, 0);

                            // 发送整个数组给 SetImpliedSelection
                            doc.Editor.SetImpliedSelection(idsArray);
                        }


                        return true;
                    }
                    catch (Exception ex)
                    {

                        doc.Editor.WriteMessage($"\n错误: {ex.Message}");
                        // 发生错误时中止事务
                        trans.Abort();
                        return false;
                    }
                }
            }


        }

        /// <summary>
        /// 创建一个配置好的窗体
        /// </summary>
        /// <param name="url">要加载的URL地址</param>
        /// <returns>配置好的Form对象</returns>
        public static Form CreateForm(string url)
        {
            try
            {
                var browser = new ChromiumWebBrowser(url);
                browser.Dock = DockStyle.Fill;

                Form form = new Form()
                {
                    Text = "GallaTia",
                    Width = 1200,
                    Height = 800,
                    StartPosition = FormStartPosition.CenterScreen,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = true,
                    MinimizeBox = true,
                    ControlBox = true,
                    TopMost = true, // 设置窗口始终在最前面
                    Controls = { browser }
                };
                // Stored as the shared form before showing, replacing the earlier reference; the
                // previous window is not closed here.
                Common.form = form;
                // Show is modeless, so the method returns while the window stays open.
                form.Show();
                return form;
            }
            catch (Exception ex)
            {

                // On failure it prints the message, stack trace, source and url, then returns
                // null.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n浏览器加载错误: " + ex.Message + ex.StackTrace + ex.Source + "\r\n" + url);

                return null;
            }
        }

        public static bool CheckToken()
        {
            // True when no token is held, meaning login is still needed.
            return String.IsNullOrEmpty(Common.AccessToken);
        }

        /// <summary>
        /// 保存命令上下文
        /// </summary>
        private static void RegisterCommandContext(int parkingType, Document doc, Action<bool> callback)
        {
            // Only one command can wait: a new registration overwrites the previous parking type,
            // document and callback, and these fields no longer reach the old callback.
            _pendingParkingType = parkingType;
            _pendingDoc = doc;
            _currentCommandCallback = callback;
        }

        /// <summary>
        /// 开始登录流程
        /// </summary>
        private static void StartLoginProcess()
        {
            try
            {
                // The UTC file time changes between calls, so every login URL is distinct.
                long fileTime = DateTime.Now.ToFileTimeUtc();
                string loginPath = $"/#/login?patternType=1&timestack={fileTime}";
                string url = ConfigManager.Login + loginPath;
                form = CreateForm(url);
                // 登录窗口打开期间不再重复打开，关闭后可再次打开
                _isLoginWindowOpen = form != null;
                // The handler is attached only to a created form; a null form leaves the flag
                // false.
                if (form != null) form.FormClosed += (s, e) => _isLoginWindowOpen = false;
            }
            catch (Exception ex)
            {
                Document activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                activeDoc?.Editor.WriteMessage($"\n❌ 打开登录页面失败: {ex.Message}");
                // On failure the waiting command is told false and forgotten, so it will not run
                // when a token arrives later.
                _currentCommandCallback?.Invoke(false);
                ClearCommandContext();
                _isLoginWindowOpen = false;
            }
        }



        /// <summary>
        /// 执行挂起的命令
        /// </summary>
        private static void ExecutePendingCommand()
        {
            // All three pieces must be present; a token arriving with no registered command is
            // only stored.
            if (_pendingParkingType.HasValue && _pendingDoc != null && _currentCommandCallback != null)
            {
                try
                {
                    // Marked as being in the login flow, so BuildAndOpenUrl sends the URL over the
                    // WebSocket server instead of opening a second form.
                    _isLoginWindowOpen = true;

                    // 尝试打开目标窗口
                    var success = OpenTargetForm(_pendingParkingType.Value, _pendingDoc);

                    // The callback receives OpenTargetForm's result; if it throws, finally still
                    // clears the context and the exception propagates to whoever set the token.
                    _currentCommandCallback(success);
                }
                finally
                {
                    // 即使失败也要清理状态
                    ClearCommandContext();
                    _isLoginWindowOpen = false;
                }
            }
        }

        /// <summary>
        /// 清除命令上下文
        /// </summary>
        private static void ClearCommandContext()
        {
            // Resetting the callback matters most, since the AccessToken setter resumes work only
            // while it is non-null.
            _pendingParkingType = null;
            _pendingDoc = null;
            _currentCommandCallback = null;
        }

        /// <summary>
        /// 构建并打开URL
        /// </summary>
        private static string BuildAndOpenUrl(int parkingType, string p2dUrl)
        {
            try
            {

                // Token and project values go into a plain query before encryption, e.g.
                // ParkingType=1&patternType=1&PNo=...; only the encrypted sign parameter appears
                // in the final URL.
                string dataSign = $"ParkingType={parkingType}&patternType=1&PNo={Common.PNo}&Uid={Common.Uid}&Token={Common.AccessToken}&p2dUrl={p2dUrl}";
                string updatedSign = BuildEncrypted(dataSign);

                if (string.IsNullOrEmpty(updatedSign))
                    return null;

                string uploadFilesPath = "/#/UploadFiles?";

                // Final form: Project base + /#/UploadFiles? + sign=<encoded cipher>.
                string url = ConfigManager.Project + uploadFilesPath + updatedSign;
                // 根据是否处于登录流程选择打开新窗口或发送WebSocket消息
                if (!_isLoginWindowOpen)
                {

                    // Outside the login flow, a new browser window opens and becomes the shared
                    // form.
                    form = CreateForm(url);
                }


                else
                {
                    var urlMessage = new
                    {
                        type = "url",
                        url = url
                    };
                    // Inside the login flow, the URL is pushed as JSON {type: url, url} through
                    // the plugin's WebSocket server, and the flag is cleared.
                    MyAutoCADPlugin.PluginInitialization._wsServer.SendJsonMessage(urlMessage);
                    _isLoginWindowOpen = false;
                }

                // The URL is returned from both branches; OpenTargetForm checks only that it is
                // non-empty.
                return url;
            }
            catch (Exception ex)
            {
                Document activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                activeDoc?.Editor.WriteMessage($"\n❌ 构建URL失败: {ex.Message}");
                return null;
            }
        }

        public static void Logout()
        {
            {
                // 通知功能区切换到未登录状态
                EventAggregator.PublishUserInfoUpdated("未登录");
                // Null differs from a stored token, so the setter clears it but resumes nothing.
                AccessToken = null;
                Uid = "";
                // Removes the saved user data kept under this file name.
                UserConfigManager manager = new UserConfigManager("\\BeesUserInfo.json");
                manager.ClearUserData();
            }

        }

        /// <summary>
        /// 打开目标窗口，处理异步登录回调
        /// </summary>
        private static bool OpenTargetForm(int parkingType, Document doc)
        {
            try
            {
                // 验证登录状态
                if (!CheckLockInfo())
                {
                    return false;
                }

                // 创建项目
                var pNo = CreateSubProject();
                if (pNo == "REQUIRE_LOGIN")
                {
                    return false; // 发布事件将触发重新登录
                }
                if (string.IsNullOrEmpty(pNo))
                {
                    return false;
                }

                // PNo must be set before CreateDwgAndP2d, because its upload sends it.
                Common.PNo = pNo;
                // 创建DWG和P2D文件
                string p2dUrl = CreateDwgAndP2d(doc);
                if (p2dUrl == null)
                {
                    return false;
                }

                // 构建并打开URL
                var url = BuildAndOpenUrl(parkingType, p2dUrl);
                if (string.IsNullOrEmpty(url))
                {
                    return false;
                }

                // 保存用户数据
                UserConfigManager manager = new UserConfigManager("\\BeesUserInfo.json");
                // User name and token are saved only when no user data is stored yet.
                if (!manager.HasUserData())
                {
                    manager.SetUserData(UserName, AccessToken);
                }


                return true;
            }
            catch (Exception ex)
            {
                Document activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                activeDoc?.Editor.WriteMessage($"\n❌ 打开目标窗口失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 打开目标窗口，未登录时先登录，完成后回调
        /// parkingType=1: 地库消防喷淋 / parkingType=3: 地库消防通风
        /// </summary>
        public static void OpenFormOrLogin(int parkingType, Document doc, Action<bool> callback)
        {
            // Records whether a token existed on entry, so the live value can be checked later to
            // see whether the attempt logged the user out.
            bool hasLoginToken = !string.IsNullOrEmpty(Common.AccessToken);

            if (hasLoginToken)
            {
                // 情况1：已经有token，尝试直接打开
                if (OpenTargetForm(parkingType, doc))
                {
                    callback?.Invoke(true);
                    return;
                }
                else
                {
                    // 情况2：有token但打开失败 → 需要重新登录
                    // 检查是否因为token过期
                    if (hasLoginToken && string.IsNullOrEmpty(Common.AccessToken))
                    {
                        // token已清除，说明是token过期的情况
                        RegisterCommandContext(parkingType, doc, callback);

                        // A login window that is already open will deliver the token; only the
                        // context is replaced.
                        if (!_isLoginWindowOpen)
                        {
                            StartLoginProcess();
                        }
                        return;
                    }
                }
            }

            // 情况3：没有token或打开失败 → 需要登录
            RegisterCommandContext(parkingType, doc, callback);

            // 如果还没有打开登录窗口，则打开
            if (!_isLoginWindowOpen)
            {
                // Reached with no token, or after a failed attempt that kept its token; either way
                // the request waits for AccessToken to change to a non-empty value.
                StartLoginProcess();
            }
        }
    }
}
