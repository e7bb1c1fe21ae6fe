/*
 * Turns service data into AutoCAD entities in model space: curves and labels described in JSON,
 * and DWG components downloaded from a URL and inserted as blocks. The public Create methods work
 * inside a transaction the caller opens and commits, while the text-style helpers run their own
 * transactions on a separate database. Curves take their layer, colour, lineweight and linetype
 * from the shared template list in AutoCAD.Service.Common.TemplateLayers. One component overload
 * also writes AutoCAD.Service.Common.DownDwgPath. Most failures are caught and printed on the
 * active document's command line, and the caller then gets ObjectId.Null or a shorter list.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using AutoCAD.Service.Data;
using Newtonsoft.Json;
using Autodesk.AutoCAD.Colors;
using System.Windows;
namespace CadPin1
{
    public partial class Helper
    {
        /// 获取文件短路径名
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int GetShortPathName(string path, System.Text.StringBuilder shortPath, int shortPathLength);
        /// <summary>
        /// 在AutoCAD中创建曲线
        /// </summary>
        /// <param name="pipeCurveInfo">曲线数据</param>
        /// <param name="tr">当前事务</param>
        /// <param name="modelSpace">模型空间</param>
        /// <param name="db">当前数据库</param>
        /// <returns></returns>
        public static ObjectId CreateCurveInAutoCAD(AutoCAD.Service.Data.PipeCurveInfo pipeCurveInfo, Transaction tr, BlockTableRecord modelSpace, Database db)
        {
            // A null input returns before the try block, so nothing is written to the database or
            // the command line.
            if (pipeCurveInfo == null) return ObjectId.Null;

            try
            {
                // The curve stays null for the multi-point and polyline types, or when the JSON
                // deserializes to null, and the method then falls through to ObjectId.Null.
                Entity curve = null;

                if (pipeCurveInfo.CurveType == CurveTypeEnum.Line)
                {
                    // The JSON must describe a DLine with Start and End points; all three
                    // coordinates are copied, so a sloped 3D line keeps its Z values.
                    DLine line = JsonConvert.DeserializeObject<DLine>(pipeCurveInfo.PipeCurveJson);
                    if (line != null)
                    {
                        curve = new Line(
                            new Point3d(line.Start.X, line.Start.Y, line.Start.Z),
                            new Point3d(line.End.X, line.End.Y, line.End.Z));
                    }
                }
                else if (pipeCurveInfo.CurveType == CurveTypeEnum.Arc)
                {
                    DArc arc = JsonConvert.DeserializeObject<DArc>(pipeCurveInfo.PipeCurveJson);
                    if (arc != null)
                    {
                        // Arc geometry, including clockwise handling, is worked out in
                        // CreateArcData from the centre, start and end points.
                        curve = CreateArcData(arc);
                    }
                }
                else if (pipeCurveInfo.CurveType == CurveTypeEnum.MultiPointLine)
                {
                    // For this type and the next, only a message is printed; no entity is built
                    // and the method returns ObjectId.Null.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("暂不处理多点线");
                }
                else if (pipeCurveInfo.CurveType == CurveTypeEnum.DPolyLine)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("暂不处理多以线");
                }

                if (curve != null)
                {
                    // Styling happens before the entity is appended; with isCurve set,
                    // SafeSetLayer also applies the template's lineweight and linetype. If no
                    // template layer matches LayerName, the entity keeps the default layer and
                    // style.
                    SafeSetLayer(curve, pipeCurveInfo.LayerName, db, tr, isCurve: true);
                    modelSpace.AppendEntity(curve);
                    // Registering the entity with the caller's transaction means it is kept or
                    // discarded with that transaction; this method never commits it.
                    tr.AddNewlyCreatedDBObject(curve, true);
                    return curve.ObjectId;
                }
            }
            catch (Exception ex)
            {
                // Any exception, for example from bad JSON, ends up here, and the method returns
                // ObjectId.Null after the message.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"创建曲线失败: {ex.Message}");
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Maps a width to the largest standard lineweight band below it, checked in ascending
        /// order. For example, 0.35 fails the 0.13, 0.2 and 0.3 tests, passes the 0.5 test and
        /// gives LineWeight040. Zero or negative gives LineWeight000, and anything from 1.2 up
        /// gives LineWeight200.
        /// </summary>
        public static LineWeight GetLineWeight(double lineWidth)
        {
            if (lineWidth <= 0)
                return LineWeight.LineWeight000;
            else if (lineWidth < 0.13)
                return LineWeight.LineWeight009;
            else if (lineWidth < 0.2)
                return LineWeight.LineWeight018;
            else if (lineWidth < 0.3)
                return LineWeight.LineWeight025;
            else if (lineWidth < 0.5)
                return LineWeight.LineWeight040;
            else if (lineWidth < 0.8)
                return LineWeight.LineWeight070;
            else if (lineWidth < 1.2)
                return LineWeight.LineWeight106;
            else
                return LineWeight.LineWeight200;
        }

        /// <summary>
        /// 根据DLine设置实体的线型和线型比例
        /// </summary>
        private static void SetLineTypeFromDLine(Entity entity, DLine dLine, Database db, Transaction tr)
        {
            // Uses the linetype named in the DLine, falling back to ByLayer when the name is
            // empty, and loads it from acad.lin when the drawing does not yet have it.
            if (dLine == null || entity == null) return;

            // The active document is used only for the fallback messages written further down.
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            LinetypeTable ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            // An empty RealLineTypeName leaves ByLayer, which the entity then takes from its
            // layer.
            string linetypeName = "ByLayer"; // 默认使用当前图层线型

            if (!string.IsNullOrEmpty(dLine.RealLineTypeName))
            {
                linetypeName = dLine.RealLineTypeName;
            }

            // 检查线型是否已加载
            if (ltt.Has(linetypeName))
            {
                // Linetypes are referenced by ObjectId, so the record must already be in the
                // linetype table before it can be assigned.
                entity.LinetypeId = ltt[linetypeName];

            }
            else
            {
                // 尝试加载线型
                try
                {
                    // LoadLineTypeFile adds the named definition from acad.lin to this database;
                    // the table is checked again afterwards because the name may not be in the
                    // file.
                    db.LoadLineTypeFile(linetypeName, "acad.lin");
                    if (ltt.Has(linetypeName))
                    {
                        entity.LinetypeId = ltt[linetypeName];
                    }
                    else
                    {
                        // 如果线型不存在，使用ByLayer
                        entity.LinetypeId = ltt["ByLayer"];
                        // Reached when the load did not throw but the name is still absent; the
                        // entity falls back to ByLayer.
                        doc.Editor.WriteMessage($"\n线型 '{linetypeName}' 不存在，使用ByLayer");
                    }
                }
                catch (Exception ex)
                {
                    // A load that throws, such as for an unknown name, also falls back to ByLayer,
                    // so the entity always ends up with a linetype.
                    entity.LinetypeId = ltt["ByLayer"];
                    doc.Editor.WriteMessage($"\n加载线型 '{linetypeName}' 失败: {ex.Message}，使用ByLayer");
                }
            }
            // 设置线型比例
            if (dLine.LinetypeScale > 0)
            {
                // Only positive scales are applied; zero or negative leaves the entity's current
                // linetype scale.
                entity.LinetypeScale = dLine.LinetypeScale;
            }
        }



        /// <summary>
        /// Builds an Arc from the centre, start and end points. Radius and angles use only X and Y,
        /// so the arc lies in a plane parallel to XY at the centre's Z.
        /// </summary>
        public static Curve CreateArcData(DArc dArc)
        {
            Point3d center = new Point3d(dArc.Center.X, dArc.Center.Y, dArc.Center.Z);
            Point3d startPt = new Point3d(dArc.Start.X, dArc.Start.Y, dArc.Start.Z);
            Point3d endPt = new Point3d(dArc.End.X, dArc.End.Y, dArc.End.Z);

            // Both vectors run from the centre, so their directions give the start and end angles
            // measured from the +X axis.
            Vector3d startVec = startPt - center;
            Vector3d endVec = endPt - center;

            // 计算起始角度（保持原始角度）
            double startAngle = startVec.Y > 0 ? Math.Atan2(startVec.Y, startVec.X) :
                                              -Math.Atan2(-startVec.Y, startVec.X);

            // 计算结束角度（保持原始角度）
            double endAngle = endVec.Y > 0 ? Math.Atan2(endVec.Y, endVec.X) :
                                            -Math.Atan2(-endVec.Y, endVec.X);

            // The radius comes from the start point alone; the end point affects only the end
            // angle.
            double radius = Math.Sqrt(startVec.X * startVec.X + startVec.Y * startVec.Y);
            //圆弧方向顺时针逆时针
            if (dArc.IsClockWise == true)
            {
                //起点角度、终点角度交换角度
                var temp = startAngle;
                // Angles are swapped for clockwise input so that the arc runs counterclockwise
                // from the new start to the new end. For example, a clockwise arc from 10° to -10°
                // becomes start -10°, end 10°. Because end exceeds start, 2π is subtracted, giving
                // -350°, which is the same direction as 10°, for a 20° sweep.
                startAngle = endAngle;
                endAngle = temp;
                // Each ternary works out to the Atan2 angle, so both angles start in (-π, π]. This
                // test and the one below wrap the end angle by one turn when it lies on the wrong
                // side of the start.
                if (endAngle > startAngle)
                    endAngle -= 2 * Math.PI;
            }
            else
            {
                //角度保持，确保处于逆时针方向
                if (endAngle < startAngle)
                    endAngle += 2 * Math.PI;
            }


            // Counterclockwise example: start 170° and end -170° gives end < start, so end becomes
            // 190° and the arc sweeps 20° through 180°.
            return new Arc(center, radius, startAngle, endAngle);
        }

        /// <summary>
        /// Styles an entity from the template layer whose name matches layerName, ignoring case,
        /// and creates that layer in the drawing when needed. Without a matching template it only
        /// prints a message and leaves the entity's layer, colour and linetype unchanged.
        /// </summary>
        private static void SafeSetLayer(Entity entity, string layerName, Database db, Transaction tr, bool isCurve = false)
        {
            // An empty layer name returns silently, before any template lookup or message.
            if (string.IsNullOrEmpty(layerName))
                return;

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            try
            {
                // The table is opened for read and only upgraded to write when a layer has to be
                // added.
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

                //创建图层样式
                TemplateLayer templateLayer = AutoCAD.Service.Common.TemplateLayers?.FirstOrDefault(item => item.LayerName?.Equals(layerName, StringComparison.OrdinalIgnoreCase) ?? false);

                // The template is required even when the layer already exists in the drawing,
                // because colour and curve style come only from it.
                if (templateLayer == null)
                {
                    doc.Editor.WriteMessage($"\n获取样板图层失败: {layerName}");
                    return;
                }

                // 检查图层是否存在
                if (!lt.Has(layerName))
                {
                    // 创建图层
                    LayerTableRecord layerRecord = new LayerTableRecord();
                    // A new layer gets the template's colour when it parses as "R,G,B"; otherwise
                    // it keeps the default colour of a new layer record.
                    layerRecord.Name = layerName;

                    // 尝试设置图层颜色
                    if (TryParseColor(templateLayer.LayerColor, out Color color))
                    {
                        layerRecord.Color = color;
                    }

                    // 添加图层
                    lt.UpgradeOpen();
                    // Add needs the table open for write, which is why UpgradeOpen comes first;
                    // the new record is then registered with the transaction so it is saved with
                    // the caller's commit.
                    lt.Add(layerRecord);
                    tr.AddNewlyCreatedDBObject(layerRecord, true);

                    doc.Editor.WriteMessage($"\n创建新图层: {layerName}");
                }

                // The layer is assigned by name, so the record must exist by now; it was either
                // already present or created just above.
                entity.Layer = layerName;

                //设置曲线样式
                if (isCurve)
                {
                    // Template widths go through GetLineWeight's bands; for example, a template
                    // LineWidth of 0.25 gives LineWeight025.
                    entity.LineWeight = GetLineWeight(templateLayer.LineWidth);

                    // The Linetype setter needs the linetype record to exist already, so the
                    // template's linetype is loaded first. Only the name "DASH" is mapped (to
                    // DASHED), ignoring case; a name that cannot be loaded falls back to DASHED, as
                    // EnsureLinetypeExists does, and an empty name leaves the linetype as it is.
                    string linetypeName = string.Equals(templateLayer.LayerLineTypeName, "DASH", StringComparison.OrdinalIgnoreCase) ? "DASHED" : templateLayer.LayerLineTypeName;
                    // EnsureLinetypeExists may upgrade the linetype table and load from acad.lin.
                    // The table is fetched again on the next line to check whether the name is now
                    // present.
                    EnsureLinetypeExists(tr, db, linetypeName);
                    if (!string.IsNullOrEmpty(linetypeName))
                        entity.Linetype = ((LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead)).Has(linetypeName) ? linetypeName : "DASHED";
                }

                // The template colour is also set on the entity itself, so it shows in that colour
                // even when the layer existed before with a different one.
                if (TryParseColor(templateLayer.LayerColor, out Color color1))
                {
                    entity.Color = color1;
                }

                if (entity is AlignedDimension dim)
                {
                    // Only for aligned dimensions, the dimension text colour is set to ACI 7
                    // whatever the template colour is.
                    dim.Dimclrt = Color.FromColorIndex(ColorMethod.ByAci, 7);   // 标注数字黑色
                }
            }
            catch (Exception ex)
            {
                // Any failure while styling, such as a lock or a bad name, is reported and
                // swallowed, so the caller still appends the entity with whatever properties had
                // been set.
                doc.Editor.WriteMessage($"\n设置图层 '{layerName}' 失败: {ex.Message}，使用当前图层");
                // 保持当前图层，不抛出异常
            }
        }

        /// <summary>
        /// 确保指定的线型已加载并存在
        /// </summary>
        /// <param name="db">当前图形数据库对象</param>
        /// <param name="linetypeName">需要保证存在的线型名称，例如 "DASHED"</param>
        public static void EnsureLinetypeExists(Transaction tr, Database db, string linetypeName)
        {
            // A null or empty name is ignored, and no linetype table is opened.
            if (string.IsNullOrEmpty(linetypeName)) return;

            // 1. 获取线型表（以读模式打开）
            LinetypeTable ltt = tr.GetObject(db.LinetypeTableId, OpenMode.ForRead) as LinetypeTable;

            // 2. 检查线型是否已加载
            if (!ltt.Has(linetypeName))
            {
                // 3. 如果未加载，则以写模式打开线型表进行修改
                ltt.UpgradeOpen();
                // If loading the requested name throws, DASHED is loaded instead. An exception
                // from that second load is not caught here and reaches the caller.
                try
                {
                    // 从线型库文件acad.lin加载线型
                    // 通常线型文件“acad.lin”位于AutoCAD安装目录的Support文件夹下
                    db.LoadLineTypeFile(linetypeName, "acad.lin");

                }
                catch
                {
                    // 加载失败时改为加载DASHED线型
                    db.LoadLineTypeFile("DASHED", "acad.lin");
                }
            }

        }
        // 解析 "R,G,B" 格式的颜色字符串
        private static bool TryParseColor(string colorString, out Color color)
        {
            // The out colour is set to ACI 7 before any parsing, so callers see a defined value
            // even when false is returned, though the callers here only use it on true.
            color = Color.FromColorIndex(ColorMethod.ByAci, 7); // 默认值

            if (string.IsNullOrEmpty(colorString))
                return false;

            // Exactly three comma-separated parts, each 0–255, are needed. For example, "255,0,0"
            // gives pure red, while "256,0,0" or "255,0" return false. byte.TryParse accepts
            // whitespace around each number, so "255, 0, 0" also parses.
            string[] parts = colorString.Split(',');
            if (parts.Length == 3 &&
                byte.TryParse(parts[0], out byte r) &&
                byte.TryParse(parts[1], out byte g) &&
                byte.TryParse(parts[2], out byte b))
            {
                // FromRgb gives a true colour rather than an ACI index.
                color = Color.FromRgb(r, g, b);
                return true;
            }

            return false;
        }
        /// <summary>
        /// 在AutoCAD中创建构件
        /// </summary>
        /// <param name="positionData">构件数据</param>
        /// <param name="tr">当前事务</param>
        /// <param name="modelSpace">模型空间</param>
        /// <param name="db">当前数据库</param>
        /// <returns></returns>
        public static ObjectId CreateComponentInAutoCAD(PositionData positionData, Transaction tr,
            Database db, BlockTable bt, string downloadFolder, BlockTableRecord modelSpace)
        {
            // Downloads the DWG named by DwgPath, inserts it as a block definition and places one
            // reference at DPoint with the given layer, scale and rotation. A failed download
            // returns ObjectId.Null without adding anything.
            if (positionData == null) return ObjectId.Null;

            try
            {
                // 加载外部DWG文件并插入
                string dwgFilePath = DownloadDwgFromUrl(positionData.DwgPath, downloadFolder);
                // DownloadDwgFromUrl returns null on any failure and has already printed why, so
                // nothing else happens here.
                if (dwgFilePath != null)
                {
                    // The block name is the file name of the short 8.3 path when Windows provides
                    // one; for example, a long file name may become something like PUMPST~1.
                    // Otherwise it is the downloaded file name without extension.
                    string shortPath = ConvertToShortPath(dwgFilePath);
                    string blockName = System.IO.Path.GetFileNameWithoutExtension(shortPath);

                    // 使用临时数据库读取外部文件
                    using (Database sourceDb = new Database(false, true))
                    {
                        // The side database is created without a default drawing and is disposed
                        // once Insert has copied its contents, so only the new block definition
                        // stays in db.
                        sourceDb.ReadDwgFile(dwgFilePath, FileOpenMode.OpenForReadAndWriteNoShare, false, "");

                        // 使用 Database.Insert 方法将源数据库中的所有对象克隆到目标数据库
                        // 这会在目标数据库的 BlockTable 中创建一个名为 blockName 的块定义
                        db.Insert(blockName, sourceDb, false);
                    }

                    // bt[blockName] finds the definition that Insert just created, so bt must be
                    // the block table of db.
                    BlockReference blockRef = new BlockReference(
                        new Point3d(positionData.DPoint.X, positionData.DPoint.Y, positionData.DPoint.Z),
                        bt[blockName]);

                    // The layer is created with default properties when absent, before the
                    // reference is put on it.
                    EnsureLayerExists(tr, db, positionData.layer);
                    blockRef.Layer = positionData.layer;

                    // A zero scale means "not given". For example, ScaleX 2 with ScaleY and ScaleZ
                    // 0 gives (2, 2, 1): Y follows X, but Z defaults to 1.
                    double scaleX = positionData.ScaleX != 0 ? positionData.ScaleX : 1.0;
                    double scaleY = positionData.ScaleY != 0 ? positionData.ScaleY : scaleX;
                    double scaleZ = positionData.ScaleZ != 0 ? positionData.ScaleZ : 1.0;
                    blockRef.ScaleFactors = new Scale3d(scaleX, scaleY, scaleZ);

                    // 处理Rotation字段（如果存在）
                    if (positionData.Rotation != 0)
                    {
                        // The rotation is assigned as given, in the radians that
                        // BlockReference.Rotation uses; zero leaves the default of no rotation.
                        blockRef.Rotation = positionData.Rotation;
                    }

                    // 添加到模型空间
                    modelSpace.AppendEntity(blockRef);
                    // Like the curve path, the reference is only registered with the caller's
                    // transaction, which is committed by the caller.
                    tr.AddNewlyCreatedDBObject(blockRef, true);
                    return blockRef.ObjectId;
                }
            }
            catch (Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"创建组件失败: {ex.Message}");
            }
            return ObjectId.Null;
        }


        /// <summary>
        /// Downloads a DWG, forces its text to the Standard style and inserts it as one block
        /// reference at the origin, without scale, rotation or layer changes. On success it also
        /// leaves the short path in AutoCAD.Service.Common.DownDwgPath for other code to read.
        /// </summary>
        public static ObjectId CreateComponentInAutoCAD(string FilePath, Transaction tr,
            Database db, BlockTable bt, string downloadFolder, BlockTableRecord modelSpace)
        {
            try
            {
                // 加载外部DWG文件并插入
                string dwgFilePath = DownloadDwgFromUrl(FilePath, downloadFolder);
                if (dwgFilePath != null)
                {
                    // 转换为短路径
                    string shortPath = ConvertToShortPath(dwgFilePath);

                    // 使用短路径获取块名
                    string blockName = System.IO.Path.GetFileNameWithoutExtension(shortPath);

                    // 使用临时数据库读取外部文件
                    using (Database sourceDb = new Database(false, true))
                    {
                        // Text is normalized in the side database before Insert, so the copied
                        // block already uses Standard; DownDwgPath is updated only after the
                        // insert succeeds.
                        sourceDb.ReadDwgFile(dwgFilePath, FileOpenMode.OpenForReadAndWriteNoShare, false, "");

                        // 强制文字样式为Standard
                        ForceTextToStandardInSourceDb(sourceDb);

                        // 使用 Database.Insert 方法将源数据库中的所有对象克隆到目标数据库
                        db.Insert(blockName, sourceDb, false);

                        //将图纸路径临时缓存到内存，方便业务端获取路径
                        AutoCAD.Service.Common.DownDwgPath = shortPath;
                    }

                    // 插入新的块引用（不使用原始尺寸信息）
                    BlockReference blockRef = new BlockReference(
                       new Point3d(0, 0, 0), // 默认位置在原点
                       bt[blockName]);

                    // 添加到模型空间
                    modelSpace.AppendEntity(blockRef);
                    // Only this block reference is added to model space; the definition's own
                    // entities stay inside the block.
                    tr.AddNewlyCreatedDBObject(blockRef, true);

                    // Any exception, such as a block name Insert rejects, skips this return;
                    // DownDwgPath may already have been set by then.
                    return blockRef.ObjectId;
                }
            }
            catch (Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                    .WriteMessage($"创建组件失败: {ex.Message}");
            }

            return ObjectId.Null;
        }
        /// <summary>
        /// 将源数据库中所有块的文字样式强制为Standard
        /// </summary>
        private static void ForceTextToStandardInSourceDb(Database sourceDb)
        {
            // Uses its own transaction on the side database, separate from the caller's
            // transaction on the target drawing, and commits it before returning so that Insert
            // sees the changes.
            using (Transaction tr = sourceDb.TransactionManager.StartTransaction())
            {
                // The Standard style is found or created first, so every text entity below gets
                // the same style id.
                ObjectId standardStyleId = GetOrCreateStandardStyle(sourceDb, tr);
                BlockTable blockTable = (BlockTable)tr.GetObject(sourceDb.BlockTableId, OpenMode.ForRead);
                // The block table lists model space, paper-space layouts and every block
                // definition, so text in all of them is converted.
                foreach (ObjectId blockId in blockTable)
                {
                    // A definition used by a nested reference is visited once through this loop
                    // and again through each reference to it in ProcessBlockForText.
                    ProcessBlockForText(tr, sourceDb, standardStyleId, blockId);
                }
                // Without this commit the style changes would be rolled back when the transaction
                // is disposed, and the inserted block would keep the old styles.
                tr.Commit();
            }
        }

        /// <summary>
        /// 获取或创建Standard文字样式
        /// </summary>
        private static ObjectId GetOrCreateStandardStyle(Database db, Transaction tr)
        {
            // Returns the existing Standard style id when the table has one; only otherwise is a
            // record added.
            TextStyleTable textStyleTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);

            // 检查Standard样式是否已存在
            if (textStyleTable.Has("Standard"))
            {
                return textStyleTable["Standard"];
            }

            // 创建新的Standard样式
            textStyleTable.UpgradeOpen();
            // A TextSize of 0 leaves the height unfixed in the style, so each text object keeps
            // its own height.
            TextStyleTableRecord standardStyle = new TextStyleTableRecord
            {
                Name = "Standard",
                FileName = "simplex.shx",
                BigFontFileName = "gbcbig.shx",
                TextSize = 0.0
            };

            // The table was upgraded to write just before, as Add needs; the record then gets an
            // ObjectId once it is registered with the transaction.
            textStyleTable.Add(standardStyle);
            tr.AddNewlyCreatedDBObject(standardStyle, true);

            return standardStyle.ObjectId;
        }

        /// <summary>
        /// 递归处理块中的文字对象
        /// </summary>
        private static void ProcessBlockForText(Transaction tr, Database db, ObjectId standardStyleId, ObjectId blockId)
        {
            // Restyles each text-like entity in one block table record to Standard and gives zero
            // or negative heights a default of 2.5. It follows block references into their
            // definitions.
            try
            {
                // The id may not be a block table record, in which case the as-cast gives null and
                // the method returns without doing anything.
                BlockTableRecord blockTableRecord = tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                if (blockTableRecord == null)
                    return;

                // Entities are opened for read and upgraded only in the branches that change them,
                // then downgraded again.
                foreach (ObjectId objId in blockTableRecord)
                {
                    Entity entity = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                    if (entity == null)
                        continue;

                    try
                    {
                        // 嵌套处理子块
                        if (entity is BlockReference subBlockRef)
                        {
                            // Recursion follows the reference's definition; each nested level adds
                            // one call frame.
                            ProcessBlockForText(tr, db, standardStyleId, subBlockRef.BlockTableRecord);
                        }
                        // 属性定义
                        else if (entity is AttributeDefinition attDef)
                        {
                            // Attribute definitions get the style and, when their height is 0 or
                            // less, a height of 2.5; for example, a height of 0 becomes 2.5 and
                            // 3.0 stays 3.0.
                            attDef.UpgradeOpen();
                            attDef.TextStyleId = standardStyleId;

                            // 确保属性文字有默认高度
                            if (attDef.Height <= 0)
                                attDef.Height = 2.5;

                            // Each branch downgrades after writing, so the entity is back in read
                            // mode for the rest of the loop.
                            attDef.DowngradeOpen();
                        }
                        // 属性引用
                        else if (entity is AttributeReference attRef)
                        {
                            attRef.UpgradeOpen();
                            attRef.TextStyleId = standardStyleId;

                            if (attRef.Height <= 0)
                                attRef.Height = 2.5;

                            attRef.DowngradeOpen();
                        }
                        // 单行文字
                        else if (entity is DBText dbText)
                        {
                            // Single-line text gets the same style and height rule; its string
                            // goes through CleanTextString and is only written back if it changed.
                            dbText.UpgradeOpen();
                            dbText.TextStyleId = standardStyleId;

                            if (dbText.Height <= 0)
                                dbText.Height = 2.5;

                            // 清理可能的非法字符
                            if (!string.IsNullOrEmpty(dbText.TextString))
                            {
                                // CleanTextString returns its input unchanged, so the comparison
                                // below never finds a difference.
                                string cleanedText = CleanTextString(dbText.TextString);
                                if (cleanedText != dbText.TextString)
                                {
                                    dbText.TextString = cleanedText;
                                }
                            }

                            dbText.DowngradeOpen();
                        }
                        // 多行文字
                        else if (entity is MText mText)
                        {
                            // Multi-line text has its contents run through CleanMTextContents, so
                            // inline formatting codes are stripped and the text takes its look
                            // from the Standard style.
                            mText.UpgradeOpen();
                            mText.TextStyleId = standardStyleId;

                            if (mText.TextHeight <= 0)
                                mText.TextHeight = 2.5;

                            // 清理多行文字中的格式码
                            if (!string.IsNullOrEmpty(mText.Contents))
                            {
                                // Writing back only when the text changed avoids touching the
                                // contents of MText that has no codes.
                                string cleanedContents = CleanMTextContents(mText.Contents);
                                if (cleanedContents != mText.Contents)
                                {
                                    mText.Contents = cleanedContents;
                                }
                            }

                            mText.DowngradeOpen();
                        }
                        // 引线
                        else if (entity is Leader leader)
                        {
                            // Leaders are opened for write and back without any property being
                            // set.
                            leader.UpgradeOpen();
                            leader.DowngradeOpen();
                        }
                    }
                    catch
                    {
                        // 忽略单个实体的处理错误
                    }
                }
            }
            catch (Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                    .WriteMessage($"\n处理块 {blockId} 时出错: {ex.Message}");
            }
        }


        /// <summary>
        /// 清理文本字符串（当前原样返回）
        /// </summary>
        private static string CleanTextString(string text)
        {
            // Null and empty strings come back as they are, and so does every other string.
            if (string.IsNullOrEmpty(text))
                return text;

            return text;
        }

        /// <summary>
        /// 清理MText内容 - 移除格式码但保留换行
        /// </summary>
        private static string CleanMTextContents(string contents)
        {
            // Strips MText formatting and keeps the text. For example, {\fArial|b0;\H2.5;Room}\PA
            // becomes Room\PA after the first pattern removes the two codes and the braces. The
            // second pattern has nothing ending in a semicolon to remove, and replacing \P gives
            // Room, a newline, then A. Leading and trailing whitespace is trimmed at the end.
            if (string.IsNullOrEmpty(contents))
                return contents;

            // 移除样式参数格式码与花括号，保留花括号内的文字
            string cleaned = System.Text.RegularExpressions.Regex.Replace(contents, @"\\[ACcFfHQTWp][^;\\{}]*;|[{}]", "");

            // 移除其他可能的格式控制符
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\\[A-Za-z]+;", "");

            // 替换特殊字符为标准字符
            cleaned = cleaned.Replace("\\P", "\n") // 记号换行
                           .Trim();

            return cleaned;
        }

        /// <summary>
        /// Creates a layer with default properties when the name is absent. It does nothing for a
        /// null or empty name or for an existing layer, so it can be called again for the same
        /// name.
        /// </summary>
        public static void EnsureLayerExists(Transaction tr, Database db, string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
                return;

            LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            // Has checks the name in the table; an existing layer is neither changed nor restyled.
            if (!lt.Has(layerName))
            {
                // The table is upgraded only when a record must be added, so repeated calls for
                // existing layers stay read-only.
                lt.UpgradeOpen();
                LayerTableRecord layerRecord = new LayerTableRecord();
                layerRecord.Name = layerName;
                lt.Add(layerRecord);
                tr.AddNewlyCreatedDBObject(layerRecord, true);
            }
        }

        /// <summary>
        /// 导入文字样式
        /// </summary>
        private static void ImportTextStyles(Database sourceDb, Database targetDb)
        {
            // Cloned styles must be registered with the target's transaction.
            using (Transaction targetTr = targetDb.TransactionManager.StartTransaction())
            {
                // Copies text styles by name from one database into another; styles whose names
                // already exist in the target are left as they are.
                TextStyleTable targetTextStyleTable = (TextStyleTable)targetTr.GetObject(targetDb.TextStyleTableId, OpenMode.ForRead);

                using (Transaction sourceTr = sourceDb.TransactionManager.StartTransaction())
                {
                    // The source is only read, in its own transaction, which is nested inside the
                    // target's transaction.
                    TextStyleTable sourceTextStyleTable = (TextStyleTable)sourceTr.GetObject(sourceDb.TextStyleTableId, OpenMode.ForRead);

                    foreach (ObjectId styleId in sourceTextStyleTable)
                    {
                        TextStyleTableRecord style = (TextStyleTableRecord)sourceTr.GetObject(styleId, OpenMode.ForRead);
                        // The match is by name only, so a target style with the same name but
                        // different fonts is kept.
                        if (!targetTextStyleTable.Has(style.Name))
                        {
                            // 克隆样式并添加到目标数据库
                            TextStyleTableRecord cloneStyle = style.Clone() as TextStyleTableRecord;

                            // The target table is upgraded only when the first missing style is
                            // found; later upgrades find it already open for write.
                            targetTextStyleTable.UpgradeOpen();
                            targetTextStyleTable.Add(cloneStyle);
                            targetTr.AddNewlyCreatedDBObject(cloneStyle, true);
                        }
                    }

                    // The inner transaction is committed before the outer one, as nested
                    // transactions require.
                    sourceTr.Commit();
                }

                // Committing the target transaction keeps the added styles in targetDb.
                targetTr.Commit();
            }
        }
        /// <summary>
        /// Downloads a URL into a folder and returns the local file path, or null after printing an
        /// error. The second parameter is a folder, not a file path.
        /// </summary>
        public static string DownloadDwgFromUrl(string url, string localFilePath)
        {
            try
            {
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    // The file name is the last segment of the URL path. For example, a URL ending
                    // in /files/pump.dwg saves as pump.dwg in the folder. A relative or malformed
                    // URL makes the Uri constructor throw, and the method returns null.
                    string fileName = System.IO.Path.GetFileName(new Uri(url).LocalPath);
                    string downloadPath = System.IO.Path.Combine(localFilePath, fileName);

                    // A file already at that path is replaced by the download.
                    client.DownloadFile(url, downloadPath);
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                        .MdiActiveDocument.Editor.WriteMessage($"\nDWG文件已下载到: {downloadPath}");
                    // This needs an active document, because the message call on the line above
                    // does not use a null check.
                    return downloadPath;
                }
            }
            catch (Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument.Editor.WriteMessage($"\n下载DWG文件失败: {ex.Message}");
                // Callers check for null to skip the insert; the reason is only shown on the
                // command line.
                return null;
            }
        }
        /// <summary>
        /// 将长路径转换为短路径
        /// </summary>
        public static string ConvertToShortPath(string longPath)
        {
            // A path that does not exist comes back unchanged, without calling Windows.
            if (!System.IO.File.Exists(longPath))
                return longPath;

            // The buffer holds 255 characters, and its capacity is passed as the length limit for
            // the API.
            System.Text.StringBuilder shortPath = new System.Text.StringBuilder(255);
            // GetShortPathName returns 0 on failure, and the long path is then returned as is.
            if (GetShortPathName(longPath, shortPath, shortPath.Capacity) > 0)
            {
                return shortPath.ToString();
            }
            return longPath;
        }
        /// <summary>
        /// 在AutoCAD中创建标注（返回ObjectId列表）
        /// </summary> 
        public static List<ObjectId> CreateLabelInAutoCAD(AutoCAD.Service.Data.AutoLabelData labelData,
            Database db, Transaction tr, BlockTableRecord modelSpace)
        {
            // Returns the ids of every label created. The list is never null and is empty for null
            // input, empty JSON or failures.
            List<ObjectId> objectIds = new List<ObjectId>();

            // Labels are read from PositionJson; a null or empty string gives the empty list
            // straight away.
            if (labelData == null || string.IsNullOrEmpty(labelData.PositionJson))
                return objectIds;

            try
            {
                // 判断是列表还是单个对象
                if (labelData.PositionJson.Trim().StartsWith("["))
                {
                    // 是列表，反序列化为AutoLabelInfo列表
                    List<AutoLabelInfo> labelInfos = JsonConvert.DeserializeObject<List<AutoLabelInfo>>(labelData.PositionJson);

                    // A null or empty array adds nothing and returns the empty list.
                    if (labelInfos != null && labelInfos.Count > 0)
                    {
                        foreach (AutoLabelInfo labelInfo in labelInfos)
                        {
                            // Each label catches its own errors and returns ObjectId.Null, so one
                            // bad item is left out and the rest are still created.
                            ObjectId objectId = CreateSingleAutoLabel(labelInfo, db, tr, modelSpace);
                            if (objectId != ObjectId.Null)
                            {
                                objectIds.Add(objectId);
                            }
                        }
                    }
                }
                else
                {
                    // 是单个对象，按标注或文字解析
                    ObjectId objectId = ProcessSingleObject(labelData, db, tr, modelSpace);
                    // Only successful creations are added, so the list length can be smaller than
                    // the number of input items.
                    if (objectId != ObjectId.Null)
                    {
                        objectIds.Add(objectId);
                    }
                }
            }
            catch (Exception ex)
            {
                // A deserialization error ends up here; labels already created stay in the
                // transaction and in the returned list.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"创建标注失败: {ex.Message}");
            }

            return objectIds;
        }

        /// <summary>
        /// 处理单个对象的反序列化和创建
        /// </summary>
        private static ObjectId ProcessSingleObject(AutoCAD.Service.Data.AutoLabelData labelData, Database db, Transaction tr, BlockTableRecord modelSpace)
        {
            // Reads one JSON object as an aligned-dimension label first and as text second. It
            // returns the created id or ObjectId.Null.
            try
            {
                // 首先尝试反序列化为AutoLabelInfo
                try
                {
                    // Malformed JSON throws a reader exception rather than a serialization
                    // exception, so it skips the DText attempt and reaches the outer catch.
                    AutoLabelInfo labelInfo = JsonConvert.DeserializeObject<AutoLabelInfo>(labelData.PositionJson);
                    // An object with both Text and ExtendId null is not a label, and is tried as
                    // DText below.
                    if (labelInfo != null && (labelInfo.Text != null || labelInfo.ExtendId != null))
                    {
                        return CreateSingleAutoLabel(labelInfo, db, tr, modelSpace);
                    }
                    // The throw sends control to the catch just below, so an object that is not a
                    // label is tried as DText through the same path as a failed label parse.
                    throw new JsonSerializationException("不是标注，按文字解析");
                }
                catch (JsonSerializationException)
                {
                    // 如果反序列化为AutoLabelInfo失败，尝试反序列化为DText
                    try
                    {
                        // A DText parse error is reported with its own message, and the method
                        // then returns ObjectId.Null.
                        DText dText = JsonConvert.DeserializeObject<DText>(labelData.PositionJson);
                        if (dText != null)
                        {
                            return CreateSingleDText(dText, db, tr, modelSpace);
                        }
                    }
                    catch (Exception ex)
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"解析DText失败: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reports errors that escape the inner handlers, such as malformed JSON.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"处理JSON对象失败: {ex.Message}");
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// 创建单个AutoLabel对象在AutoCAD中
        /// </summary>
        private static ObjectId CreateSingleAutoLabel(AutoLabelInfo labelInfo, Database db, Transaction tr,
            BlockTableRecord modelSpace)
        {
            // Builds one aligned dimension from the label's Start, End and Fall points on its
            // layer, or on the default layer name when none is given.
            if (labelInfo == null) return ObjectId.Null;

            try
            {
                // The fallback layer name is created by EnsureLayerExists if the drawing lacks it.
                string layerName = !string.IsNullOrEmpty(labelInfo.LayerName) ? labelInfo.LayerName : "通用-0图层";
                EnsureLayerExists(tr, db, layerName);

                // 创建对齐标注
                AlignedDimension dimension = new AlignedDimension();

                // 设置标注点
                Point3d xLine1Point = new Point3d(
                    labelInfo.Start?.X ?? 0,
                    labelInfo.Start?.Y ?? 0,
                    labelInfo.Start?.Z ?? 0
                );

                // A missing point becomes the origin, so a label with no End measures from Start
                // to (0,0,0).
                Point3d xLine2Point = new Point3d(
                    labelInfo.End?.X ?? 0,
                    labelInfo.End?.Y ?? 0,
                    labelInfo.End?.Z ?? 0
                );

                Point3d dimLinePoint = new Point3d(
                    labelInfo.Fall?.X ?? 0,
                    labelInfo.Fall?.Y ?? 0,
                    labelInfo.Fall?.Z ?? 0
                );

                // 设置标注属性
                dimension.XLine1Point = xLine1Point;
                // The two extension-line points fix the measured length, and DimLinePoint fixes
                // where the dimension line sits.
                dimension.XLine2Point = xLine2Point;
                dimension.DimLinePoint = dimLinePoint;
                // A null Text becomes "", which leaves the dimension text empty in the drawing.
                dimension.DimensionText = labelInfo.Text ?? "";

                // 设置文本高度
                double fontHeight = labelInfo.FontHeight.GetValueOrDefault(350);
                // Text height defaults to 350 when not given or when not positive. For example,
                // null gives 350, -5 gives 350 and 250 stays 250.
                dimension.Dimtxt = fontHeight > 0 ? fontHeight : 350;

                // 设置图层
                dimension.Layer = layerName;

                // 设置标注样式，使其与通用构件标注一致
                dimension.Dimtix = false;     // 不强制文字位置
                // A DIMTAD of 1 places the text above the dimension line rather than centred on
                // it.
                dimension.Dimtad = 1;         // 文字垂直对齐
                dimension.Dimtoh = false;     // 水平文字始终水平
                dimension.Dimtih = false;     // 水平文字始终水平
                if (labelInfo.TextAngle != 0.0)
                {
                    // TextAngle is in degrees and converted to radians; for example, 90 gives π/2,
                    // about 1.5708. Zero leaves the default text rotation.
                    dimension.TextRotation = labelInfo.TextAngle * Math.PI / 180.0;
                }

                // 添加到模型空间
                modelSpace.AppendEntity(dimension);
                // The dimension is not passed through SafeSetLayer, so it takes no template colour
                // and uses the style set on it here.
                tr.AddNewlyCreatedDBObject(dimension, true);

                return dimension.ObjectId;
            }
            catch (Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"创建标注失败: {ex.Message}");
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// 创建单个DText对象在AutoCAD中
        /// </summary>
        private static ObjectId CreateSingleDText(DText dText, Database db, Transaction tr, BlockTableRecord modelSpace)
        {
            // Creates either multi-line or single-line text from a DText, on its Layer or on layer
            // "0" when Layer is null.
            if (dText == null) return ObjectId.Null;

            Entity textEntity = null;

            try
            {
                // The layer is checked and created before it is assigned to the text below.
                string layerName = dText.Layer ?? "0";
                EnsureLayerExists(tr, db, layerName);

                // IsMultiText chooses between MText and DBText; both get the Value string, with
                // null becoming "", and the Position, with missing coordinates becoming 0.
                if (dText.IsMultiText)
                {
                    // 创建多行文字 - 使用实际的字体大小而不是样式格式码
                    MText mText = new MText();
                    mText.Contents = dText.Value ?? "";
                    // With a middle-centre attachment, Location is the centre of the text block,
                    // not its corner.
                    mText.Attachment = AttachmentPoint.MiddleCenter;
                    mText.Location = new Point3d(
                        dText.Position?.X ?? 0,
                        dText.Position?.Y ?? 0,
                        dText.Position?.Z ?? 0
                    );
                    // The height is taken from DText without a fallback, unlike the 2.5 default
                    // used in ProcessBlockForText.
                    mText.TextHeight = dText.Height;
                    mText.Layer = layerName;
                    mText.Rotation = dText.Rotation;

                    textEntity = mText;
                }
                else
                {
                    // 创建单行文字 - 使用实际的字体大小而不是样式格式码
                    DBText dbText = new DBText();
                    dbText.TextString = dText.Value ?? "";
                    dbText.Position = new Point3d(
                        dText.Position?.X ?? 0,
                        dText.Position?.Y ?? 0,
                        dText.Position?.Z ?? 0
                    );
                    // For single-line text, Position is the insertion point of the default left
                    // baseline alignment.
                    dbText.Height = dText.Height;
                    dbText.Layer = layerName;

                    textEntity = dbText;
                }

                if (textEntity != null)
                {
                    modelSpace.AppendEntity(textEntity);
                    tr.AddNewlyCreatedDBObject(textEntity, true);

                    return textEntity.ObjectId;
                }
            }
            catch (Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"创建文字失败: {ex.Message}");
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// 曲线类型
        /// </summary>
        public enum CurveTypeEnum
        {
            /// <summary>
            /// The explicit values fix the integer each member stands for, so reordering members
            /// does not change them.
            /// </summary>
            [Description("直线")]
            Line = 0,
            [Description("弧线")]
            Arc = 1,
            [Description("多点段线")]
            MultiPointLine = 2,
            [Description("多段线")]
            DPolyLine = 3,
        }

        /// <summary>
        /// 标注类型
        /// </summary>
        public enum LabelTypeEnum
        {
            /// <summary>
            /// Values run from 1 to 69, and 5 is not used.
            /// </summary>
            [Description("喷头")]
            Sprinker = 1,
            [Description("立管")]
            Riser = 2,
            /// <summary>
            /// This member and the next have no Description attribute, unlike the others.
            /// </summary>
            WaterTestEquipment = 3,
            Pipe = 4,
            [Description("风管注释")]
            AirDuctAnnotation = 6,
            [Description("风管标注")]
            AirDuctLabel = 7,
            [Description("立管标注")]
            RiserLabel = 8,
            [Description("风口标注")]
            TuyereLabel = 9,
            [Description("风口注释")]
            TuyereAnnotation = 10,
            [Description("风机注释")]
            FanAnnotation = 11,
            [Description("正压送风窗户引线")]
            AirSupplyWindow = 12,
            [Description("正压送风幕墙引线")]
            AirSupplyCurtainWall = 13,
            [Description("车位数量标注")]
            CarCountNote = 14,
            [Description("车位宽度标注")]
            LaneWidthNote = 15,
            [Description("车道长度标注")]
            LaneLengthNote = 16,
            [Description("平面标注")]
            PlaneLabel = 17,
            [Description("房间编号注释")]
            RoomNoLabel = 18,
            [Description("楼层面积注释")]
            FloorAreaLabel = 19,
            [Description("区域面积注释")]
            PolygonAreaLabel = 20,
            [Description("泡沫间标注")]
            FoamRoomLabel = 21,
            [Description("给排水立管标注")]
            WaterSupplyDrainage = 22,
            [Description("轴号注释")]
            AxisNoNote = 23,
            /// <summary>
            /// Several Description texts repeat across members, such as this one and earlier ones,
            /// so a description does not identify a single member.
            /// </summary>
            [Description("风管注释")]
            UndergroundAirDuctAnnotation = 24,
            [Description("风管标注")]
            UndergroundAirDuctLabel = 25,
            [Description("立管标注")]
            UndergroundRiserLabel = 26,
            [Description("风口标注")]
            UndergroundTuyereLabel = 27,
            [Description("风口注释")]
            UndergroundTuyereAnnotation = 28,
            [Description("风机注释")]
            UndergroundFanAnnotation = 29,
            [Description("风管注释")]
            ProtectionAirDuctAnnotation = 30,
            [Description("风管标注")]
            ProtectionAirDuctLabel = 31,
            [Description("立管标注")]
            ProtectionRiserLabel = 32,
            [Description("风口标注")]
            ProtectionTuyereLabel = 33,
            [Description("风口注释")]
            ProtectionTuyereAnnotation = 34,
            [Description("风机注释")]
            ProtectionFanAnnotation = 35,
            [Description("风管注释")]
            FreshAirDuctAnnotation = 36,
            [Description("风管标注")]
            FreshAirDuctLabel = 37,
            [Description("立管标注")]
            FreshRiserLabel = 38,
            [Description("风口标注")]
            FreshTuyereLabel = 39,
            [Description("风口注释")]
            FreshTuyereAnnotation = 40,
            [Description("风机注释")]
            FreshFanAnnotation = 41,
            [Description("给水横管")]
            WaterSupply = 42,
            [Description("热水给水横管")]
            HotWaterSupply = 43,
            [Description("热水回水横管")]
            HotWaterReturn = 44,
            [Description("污水横管")]
            Sewage = 45,
            [Description("废水横管")]
            Waste = 46,
            [Description("通气横管")]
            Ventilate = 47,
            [Description("对齐标注")]
            AlignLabel = 48,
            [Description("连续标注")]
            ContinuousLabel = 49,
            /// <summary>
            /// This member's Description is the same as ContinuousLabel's, even though its name
            /// differs.
            /// </summary>
            [Description("连续标注")]
            BorderLabel = 50,
            [Description("间距标注")]
            SpaceLabel = 51,
            [Description("房间注释")]
            RoomAnnotation = 52,
            [Description("标高注释")]
            LevelAnnotation = 53,
            [Description("图名注释")]
            MapTitleAnnotation = 54,
            [Description("引注注释")]
            CitationAnnotation = 55,
            [Description("边界尺寸")]
            EdgeSize = 56,
            [Description("房间尺寸")]
            RoomSize = 57,
            [Description("房间面积")]
            RoomAcreage = 58,
            [Description("区域面积")]
            AreaAcreage = 59,
            [Description("计算查看审图注释")]
            CalculateViewReviewLabel = 60,
            [Description("计算查看审图标注")]
            CalculateViewReviewDimention = 61,
            [Description("防火疏散审图注释")]
            FireEvacuationReviewLabel = 62,
            [Description("防火疏散审图标注")]
            FireEvacuationReviewDimention = 63,
            [Description("设备用房审图注释")]
            EquipmentOccupancyReviewLabel = 64,
            [Description("防火疏散审图标注")]
            EquipmentOccupancyReviewDimention = 65,
            [Description("轴网标注")]
            AxisGridLabel = 66,
            [Description("车位编号")]
            ParkingNumber = 67,
            [Description("泡沫间计算流量注释")]
            InterfoamFlowLabel = 68,
            [Description("门窗编号")]
            DoorWindowNumber = 69,
        }
    }
}
