/*
 * Copies the model-space geometry of a drawing that falls within an axis-aligned rectangle into a
 * new drawing file. ClipToNewFileV2 sorts each source entity by its bounding box into outside,
 * inside or crossing. Crossing lines, lightweight and 2D polylines, circles and arcs are cut at
 * the rectangle's edges, by a Cohen-Sutherland segment clipper or by splitting arcs at edge
 * angles; other crossing types are kept whole. Cut pieces are appended to the source model space
 * in the scanning transaction so they get ObjectIds, cloned into the new database with the inside
 * entities, then erased from the source. Every region test uses X and Y only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using System.Collections.Concurrent;

namespace CadPin1
{
    /// <summary>
    /// Holds no state: every member is static, and the helpers hand results back through returned
    /// lists or the ObjectIdCollection passed down from ClipToNewFileV2.
    /// </summary>
    public class CadGeometryOprate
    {
        /// <summary>
        /// CAD 裁剪主函数 - 裁剪几何图形输出到新图
        /// </summary>
        /// <param name="sourceDb">源数据库</param>
        /// <param name="minPoint">最小x,y,z点</param>
        /// <param name="maxPoint">最大x,y,z点</param>
        /// <param name="deleteOutside">未使用</param>
        /// <param name="outputDwg">输出图形路径</param>
        /// <returns></returns>
        public static string ClipToNewFileV2(Database sourceDb, Point3d minPoint, Point3d maxPoint, bool deleteOutside, string outputDwg)
        {

            // 定义裁剪区域
            Extents3d clipBoundary = new Extents3d(minPoint, maxPoint);

            // 创建新数据库
            using (Database newDb = new Database(true, true))
            {
                // Any exception from scanning, cloning, erasing or saving becomes a returned
                // message string instead of propagating, so a caller must read the text to tell
                // success from failure; the using block still disposes newDb.
                try
                {
                    // 获取源数据库中所有实体的ObjectId
                    ObjectIdCollection entitiesToCopy = new ObjectIdCollection();
                    // Declared outside the scanning transaction because the erase pass after
                    // cloning needs it to tell the original entities from the clipped pieces
                    // appended during the scan.
                    List<ObjectId> sourceIds;

                    // 遍历源数据库中的所有实体
                    using (Transaction trans = sourceDb.TransactionManager.StartTransaction())
                    {
                        BlockTable bt = trans.GetObject(sourceDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        // Only model space is scanned. A block reference found there is an
                        // ordinary entity to this code, so when it crosses the region it goes down
                        // the keep-whole path.
                        BlockTableRecord btr = trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                        // 先取下源实体列表，加入的裁剪结果不会再被遍历
                        sourceIds = btr.Cast<ObjectId>().ToList();

                        foreach (ObjectId entityId in sourceIds)
                        {
                            // The cast yields null for anything in model space that is not an
                            // Entity, and such objects are skipped.
                            Entity entity = trans.GetObject(entityId, OpenMode.ForRead) as Entity;
                            if (entity == null) continue;

                            // 检查实体是否在裁剪边界内
                            Extents3d entityExtents;
                            try
                            {
                                // Bounds is nullable and is preferred; GeometricExtents is the
                                // fallback. If reading the extents throws, the catch below skips
                                // the entity, so it is neither copied nor clipped.
                                entityExtents = entity.Bounds ?? entity.GeometricExtents;
                            }
                            catch
                            {
                                continue;
                            }
                            // Example with a region from (0,0) to (10,10): a box from (2,2) to
                            // (4,4) is Inside, one from (12,0) to (14,3) is Outside, and one from
                            // (8,8) to (12,9) is Intersect.
                            ClipResult clipResult = GetClipResult(entityExtents, clipBoundary);

                            if (clipResult == ClipResult.Outside)
                            {
                                continue; // 完全在外部，跳过
                            }
                            else if (clipResult == ClipResult.Inside)
                            {
                                // 完全在内部，直接添加
                                entitiesToCopy.Add(entityId);
                            }
                            else
                            {
                                // 相交的实体，需要进行几何裁剪
                                ProcessIntersectingEntity(entity, clipBoundary, trans, entitiesToCopy);
                            }
                        }

                        // The commit must come before the clone below. Any entities that
                        // ProcessIntersectingEntity appended exist in the source database only
                        // after this commit; they are erased again once cloned.
                        trans.Commit();
                    }

                    // 复制符合条件的实体到新数据库
                    if (entitiesToCopy.Count > 0)
                    {
                        // Reached only when something qualified, so an empty selection still saves
                        // an empty new drawing below.
                        using (Transaction trans = newDb.TransactionManager.StartTransaction())
                        {
                            BlockTable bt = trans.GetObject(newDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                            BlockTableRecord btr = trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                            IdMapping idMap = new IdMapping();
                            // Clones the collected ids into the new model space. Referenced
                            // records such as layers and linetypes come along, and Replace makes
                            // the source's records overwrite same-named ones already in newDb.
                            sourceDb.WblockCloneObjects(entitiesToCopy, btr.ObjectId, idMap, DuplicateRecordCloning.Replace, false);

                            trans.Commit();
                        }
                    }

                    // 裁剪结果只为复制而临时加入源图，复制后删除，源图保持原样
                    using (Transaction trans = sourceDb.TransactionManager.StartTransaction())
                    {
                        // Ids that are not in the snapshot are exactly the pieces
                        // ProcessIntersectingEntity appended; original entities added for copying
                        // are in the snapshot and are left alone. List.Contains makes this a
                        // linear scan per id.
                        foreach (ObjectId entityId in entitiesToCopy)
                        {
                            if (!sourceIds.Contains(entityId))
                                trans.GetObject(entityId, OpenMode.ForWrite).Erase();
                        }
                        trans.Commit();
                    }

                    // 保存新文件
                    newDb.SaveAs(outputDwg, DwgVersion.AC1032);

                    // Reached only after SaveAs returns; a failed save lands in the catch and
                    // returns the error text instead.
                    return $"裁剪完成，已保存到: {outputDwg}";
                }
                catch (System.Exception ex)
                {
                    // Only the exception message is reported; the exception type and stack are
                    // dropped.
                    return $"裁剪过程中发生错误: {ex.Message}";
                }
            }
        }

        /// <summary>
        /// 处理与裁剪边界相交的实体
        /// </summary>
        private static void ProcessIntersectingEntity(Entity entity, Extents3d clipBoundary, Transaction trans, ObjectIdCollection entitiesToCopy)
        {
            // Turns one crossing entity into new database-resident pieces whose ids go into
            // entitiesToCopy. An empty result adds nothing, so the entity is left out of the copy.
            // CreateClippedEntities catches its own errors, so the fallback below runs only when
            // opening the owner or appending a piece throws.
            try
            {
                // 尝试对实体进行几何裁剪
                List<Entity> clippedEntities = CreateClippedEntities(entity, clipBoundary, trans);

                if (clippedEntities != null && clippedEntities.Count > 0)
                {
                    // 将裁剪后的实体添加到当前空间
                    BlockTableRecord btr = trans.GetObject(entity.OwnerId, OpenMode.ForWrite) as BlockTableRecord;
                    foreach (Entity clippedEntity in clippedEntities)
                    {
                        btr.AppendEntity(clippedEntity);
                        // Ties each new piece to the transaction so the commit keeps it; its
                        // ObjectId is valid from AppendEntity on, which the next line relies on.
                        trans.AddNewlyCreatedDBObject(clippedEntity, true);
                        // These ids are absent from the snapshot in ClipToNewFileV2, which is how
                        // the later erase pass finds and removes them.
                        entitiesToCopy.Add(clippedEntity.ObjectId);
                    }
                }
            }
            catch (System.Exception)
            {
                // 如果几何裁剪失败，就使用原有的布尔检查
                if (IsEntityPartiallyInsideClip(entity, clipBoundary))
                {
                    // Fallback: the original is copied whole whenever its bounding box overlaps
                    // the region.
                    entitiesToCopy.Add(entity.ObjectId);
                }
            }
        }

        /// <summary>
        /// 创建裁剪后的实体
        /// </summary>
        private static List<Entity> CreateClippedEntities(Entity entity, Extents3d clipBoundary, Transaction trans)
        {
            // Chooses a clipper by runtime type; the branches test disjoint types, so their order
            // does not change which one runs. Types not listed here, such as text, splines or
            // block references, are cloned whole when their box overlaps the region. Any exception
            // gives an empty list, which the caller treats as nothing to copy.
            try
            {
                // 根据实体类型进行不同的裁剪处理
                if (entity is Line line)
                {
                    return ClipLine(line, clipBoundary);
                }
                else if (entity is Autodesk.AutoCAD.DatabaseServices.Polyline polyline)
                {
                    return ClipPolyline(polyline, clipBoundary);
                }
                else if (entity is Polyline2d polyline2d)
                {
                    return ClipPolyline2d(polyline2d, clipBoundary, trans);
                }
                else if (entity is Circle circle)
                {
                    return ClipCircle(circle, clipBoundary);
                }
                else if (entity is Arc arc)
                {
                    return ClipArc(arc, clipBoundary);
                }
                else
                {
                    // 其他类型的实体，如果部分在内部就整体保留
                    return IsEntityPartiallyInsideClip(entity, clipBoundary) ?
                           new List<Entity> { entity.Clone() as Entity } :
                           new List<Entity>();
                }
            }
            catch (System.Exception)
            {
                // An empty list here makes ProcessIntersectingEntity add nothing for this entity.
                return new List<Entity>();
            }
        }

        /// <summary>
        /// 检查实体是否部分在裁剪边界内
        /// </summary>
        private static bool IsEntityPartiallyInsideClip(Entity entity, Extents3d clipBoundary)
        {
            try
            {
                // True for Inside or Intersect, that is for any box overlap, so an entity whose
                // box touches the region but whose geometry does not still counts. Extents that
                // cannot be read give false.
                Extents3d entityExtents = entity.Bounds ?? entity.GeometricExtents;
                ClipResult result = GetClipResult(entityExtents, clipBoundary);
                return result == ClipResult.Inside || result == ClipResult.Intersect;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 复制实体属性
        /// </summary>
        private static void CopyEntityProperties(Entity source, Entity target)
        {
            try
            {
                // Copies display properties one by one; a throwing setter stops the rest because
                // the catch is around the whole block, so the target may end up with only some of
                // them.
                target.Layer = source.Layer;
                target.Color = source.Color;
                target.Linetype = source.Linetype;
                target.LineWeight = source.LineWeight;
                target.LinetypeScale = source.LinetypeScale;
                if (source.Visible != target.Visible)
                {
                    target.Visible = source.Visible;
                }
            }
            catch (System.Exception)
            {
                // 忽略属性复制错误
            }
        }

        #region Cohen-Sutherland裁剪算法实现

        /// <summary>
        /// Cohen-Sutherland算法的区域代码计算
        /// </summary>
        private static byte GetRegionCode(Point3d point, Extents3d clipBoundary)
        {
            // Example with a region from (0,0) to (10,10): point (-5,15) gets Left|Top = 1|8 = 9,
            // and point (10,3) gets 0, because the comparisons are strict and points on an edge
            // count as inside.
            byte code = RegionCodeInside;

            if (point.X < clipBoundary.MinPoint.X)
                code |= RegionCodeLeft;
            if (point.X > clipBoundary.MaxPoint.X)
                code |= RegionCodeRight;

            if (point.Y < clipBoundary.MinPoint.Y)
                code |= RegionCodeBottom;
            if (point.Y > clipBoundary.MaxPoint.Y)
                code |= RegionCodeTop;

            return code;
        }

        /// <summary>
        /// Cohen-Sutherland算法裁剪线段：端点移到与裁剪边界的交点，线段完全在外部时返回false
        /// </summary>
        private static bool ClipSegment(ref Point3d start, ref Point3d end, Extents3d clipBoundary)
        {
            // Each pass of the loop moves one outside endpoint onto the edge line for one of its
            // set bits and recomputes that endpoint's code. The loop accepts when both codes are 0
            // and rejects when both share a bit. Example: (-5,5) to (15,5) with a 0 to 10 region
            // becomes (0,5) to (10,5) in two passes.
            byte startCode = GetRegionCode(start, clipBoundary);
            byte endCode = GetRegionCode(end, clipBoundary);

            while ((startCode | endCode) != RegionCodeInside)
            {
                // 两端在同一外侧，线段完全在外部
                if ((startCode & endCode) != 0)
                    return false;

                // The start point is moved first whenever it lies outside.
                byte outCode = startCode != RegionCodeInside ? startCode : endCode;
                double x, y;
                if ((outCode & RegionCodeTop) != 0)
                {
                    y = clipBoundary.MaxPoint.Y;
                    // The divisor cannot be zero: the chosen endpoint is above the top while the
                    // other one is not, because a shared Top bit would already have been rejected.
                    // The same reasoning covers the other three branches.
                    x = start.X + (end.X - start.X) * (y - start.Y) / (end.Y - start.Y);
                }
                else if ((outCode & RegionCodeBottom) != 0)
                {
                    y = clipBoundary.MinPoint.Y;
                    x = start.X + (end.X - start.X) * (y - start.Y) / (end.Y - start.Y);
                }
                else if ((outCode & RegionCodeRight) != 0)
                {
                    x = clipBoundary.MaxPoint.X;
                    y = start.Y + (end.Y - start.Y) * (x - start.X) / (end.X - start.X);
                }
                else
                {
                    x = clipBoundary.MinPoint.X;
                    y = start.Y + (end.Y - start.Y) * (x - start.X) / (end.X - start.X);
                }

                // Recomputing the code matters because the new point can still lie outside another
                // edge. Example: start (-5,20) to end (5,5) in a 0 to 10 region has code 9; Top is
                // handled first, giving x = -5 + 10·(10−20)/(5−20) ≈ 1.67, so (1.67,10) has code
                // 0.
                if (outCode == startCode)
                {
                    start = new Point3d(x, y, start.Z);
                    startCode = GetRegionCode(start, clipBoundary);
                }
                else
                {
                    end = new Point3d(x, y, end.Z);
                    endCode = GetRegionCode(end, clipBoundary);
                }
            }

            return true;
        }

        // Cohen-Sutherland区域代码常量
        private const byte RegionCodeInside = 0;   // 0000
        /// <summary>
        /// Single-bit flags combined with OR. Left and Right can never both be set, and neither can
        /// Bottom and Top.
        /// </summary>
        private const byte RegionCodeLeft = 1;     // 0001
        private const byte RegionCodeRight = 2;    // 0010
        private const byte RegionCodeBottom = 4;   // 0100
        private const byte RegionCodeTop = 8;      // 1000

        #endregion

        #region 具体实体类型的裁剪实现

        /// <summary>
        /// 裁剪直线
        /// </summary>
        private static List<Entity> ClipLine(Line line, Extents3d clipBoundary)
        {
            // 线裁剪：端点移到线段与裁剪边界的交点，斜率不变。For a region from (0,0) to
            // (10,10), a line from (-5,0) to (5,10) becomes (0,5) to (5,10).
            Point3d start = line.StartPoint;
            Point3d end = line.EndPoint;
            // A rejected segment yields no pieces, so the line is dropped from the copy.
            if (!ClipSegment(ref start, ref end, clipBoundary))
            {
                return new List<Entity>();
            }
            double x1 = start.X;
            double y1 = start.Y;
            double x2 = end.X;
            double y2 = end.Y;

            // 如果裁剪后的线段长度太短，则不创建
            if (System.Math.Abs(x1 - x2) < 1e-10 && System.Math.Abs(y1 - y2) < 1e-10)
            {
                return new List<Entity>();
            }

            // Both endpoints are written with Z 0; only the clipped X and Y come from ClipSegment.
            Line clippedLine = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0));
            CopyEntityProperties(line, clippedLine);

            return new List<Entity> { clippedLine };
        }

        /// <summary>
        /// 裁剪LWPOLYLINE
        /// </summary>
        private static List<Entity> ClipPolyline(Autodesk.AutoCAD.DatabaseServices.Polyline polyline, Extents3d clipBoundary)
        {
            // Each part of the polyline inside the region, cut where it crosses the boundary,
            // becomes its own polyline.
            List<Entity> result = new List<Entity>();

            // If clipping throws, the original polyline is cloned only when its box lies wholly
            // inside the region; otherwise the result stays empty.
            try
            {
                // 获取所有顶点
                List<Point3d> vertices = new List<Point3d>();
                // Only the vertices are collected, so for a closed polyline the span from the last
                // vertex back to the first is not among the segments clipped.
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    vertices.Add(polyline.GetPoint3dAt(i));
                }

                // 按区域内的连续顶点拆分为多段
                List<List<Point3d>> clippedSegments = ClipPolylineSegments(polyline, vertices, clipBoundary);

                foreach (List<Point3d> segment in clippedSegments)
                {
                    // Each part has at least its start and end point. Vertices [in, out, in, in]
                    // give two polylines, each ending or starting on the boundary.
                    if (segment.Count >= 2)
                    {
                        // 创建新的polyline
                        Autodesk.AutoCAD.DatabaseServices.Polyline newPolyline = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                        for (int i = 0; i < segment.Count; i++)
                        {
                            // Bulge and widths are written as 0, so arc segments become straight.
                            // Closed status and elevation are not carried over.
                            newPolyline.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(segment[i].X, segment[i].Y), 0, 0, 0);
                        }
                        // The pieces take the source's layer, colour, linetype, lineweight,
                        // linetype scale and visibility.
                        CopyEntityProperties(polyline, newPolyline);
                        result.Add(newPolyline);
                    }
                }
            }
            catch (System.Exception)
            {
                // 如果裁剪失败，完全在内部时保持原样
                if (IsEntityInsideClip(polyline, clipBoundary))
                {
                    result.Add(polyline.Clone() as Entity);
                }
            }

            return result;
        }

        /// <summary>
        /// 裁剪2D多段线
        /// </summary>
        private static List<Entity> ClipPolyline2d(Polyline2d polyline2d, Extents3d clipBoundary, Transaction trans)
        {
            List<Entity> result = new List<Entity>();

            try
            {
                // 获取所有顶点
                using (Autodesk.AutoCAD.DatabaseServices.Polyline tempPoly = new Autodesk.AutoCAD.DatabaseServices.Polyline())
                {
                    // Counts only the children that open as Vertex2d, so indices stay consecutive
                    // even when a child is skipped.
                    int vertexIndex = 0;
                    foreach (ObjectId vertexId in polyline2d)
                    {
                        Vertex2d vertex = trans.GetObject(vertexId, OpenMode.ForRead) as Vertex2d;
                        if (vertex != null)
                        {
                            // Only each vertex's X and Y are used; bulges and widths become 0, so
                            // the temporary polyline has straight segments.
                            tempPoly.AddVertexAt(vertexIndex, new Autodesk.AutoCAD.Geometry.Point2d(vertex.Position.X, vertex.Position.Y), 0, 0, 0);
                            vertexIndex++;
                        }
                    }

                    // 使用LWPOLYLINE的裁剪方法，图层等属性随之带到裁剪结果
                    CopyEntityProperties(polyline2d, tempPoly);
                    // Reuses the lightweight clipper. The returned pieces are new objects, so
                    // disposing tempPoly at the end of the using block leaves them usable.
                    List<Entity> clippedPolylines = ClipPolyline(tempPoly, clipBoundary);
                    result.AddRange(clippedPolylines);
                }
            }
            catch (System.Exception)
            {
                if (IsEntityInsideClip(polyline2d, clipBoundary))
                {
                    result.Add(polyline2d.Clone() as Entity);
                }
            }

            return result;
        }

        /// <summary>
        /// 裁剪圆形
        /// </summary>
        private static List<Entity> ClipCircle(Circle circle, Extents3d clipBoundary)
        {
            List<Entity> result = new List<Entity>();

            try
            {
                // 如果圆完全在裁剪区域内，直接保留
                if (IsEntityInsideClip(circle, clipBoundary))
                {
                    // Kept whole when the circle's bounds lie inside the region.
                    result.Add(circle.Clone() as Entity);
                    return result;
                }

                // 对于部分在内部的圆，我们采用简化策略
                Point3d center = circle.Center;
                double radius = circle.Radius;

                // 如果圆心在裁剪区域内且整个圆也在裁剪区域内，保留它
                bool centerInside = IsPointInsideClip(center, clipBoundary);
                // The circle is kept whole only if its bounding square lies inside. For centre (5,5)
                // and radius 3, the square runs from 2 to 8 on each axis and so fits a 0 to 10
                // region. A circle crossing an edge is cut into the arcs inside the region.
                bool fullyInside = (center.X - radius >= clipBoundary.MinPoint.X &&
                                   center.X + radius <= clipBoundary.MaxPoint.X &&
                                   center.Y - radius >= clipBoundary.MinPoint.Y &&
                                   center.Y + radius <= clipBoundary.MaxPoint.Y);

                // This check repeats the earlier bounds test with the circle's square worked out
                // by hand; when it fails the circle is split into arcs.
                if (centerInside && fullyInside)
                {
                    result.Add(circle.Clone() as Entity);
                }
                else
                {
                    // A full turn starting at angle 0 is clipped, so the circle is treated as an
                    // arc with a 2π sweep.
                    result.AddRange(ClipCircularArc(circle, center, radius, 0, 2 * Math.PI, clipBoundary));
                }
            }
            catch (System.Exception)
            {
                if (IsEntityInsideClip(circle, clipBoundary))
                {
                    result.Add(circle.Clone() as Entity);
                }
            }

            return result;
        }

        /// <summary>
        /// 裁剪圆弧
        /// </summary>
        private static List<Entity> ClipArc(Arc arc, Extents3d clipBoundary)
        {
            List<Entity> result = new List<Entity>();

            try
            {
                // 简化处理：如果圆弧完全在裁剪区域内，直接保留
                if (IsEntityInsideClip(arc, clipBoundary))
                {
                    // Kept whole when the arc's own bounds lie inside the region.
                    result.Add(arc.Clone() as Entity);
                    return result;
                }

                // 如果圆弧部分在内部，采用简化方法
                Point3d center = arc.Center;
                double radius = arc.Radius;

                bool centerInside = IsPointInsideClip(center, clipBoundary);
                // This test uses the full circle's square even for an arc. An arc that crosses the
                // boundary is cut into the parts inside the region.
                bool fullyInside = (center.X - radius >= clipBoundary.MinPoint.X &&
                                   center.X + radius <= clipBoundary.MaxPoint.X &&
                                   center.Y - radius >= clipBoundary.MinPoint.Y &&
                                   center.Y + radius <= clipBoundary.MaxPoint.Y);

                if (centerInside && fullyInside)
                {
                    result.Add(arc.Clone() as Entity);
                }
                else
                {
                    // Example: StartAngle 350° and EndAngle 10° give 10° + 360° − 350° = 20° of
                    // sweep. Equal start and end angles give a full 2π sweep.
                    double sweep = arc.EndAngle > arc.StartAngle ? arc.EndAngle - arc.StartAngle : arc.EndAngle + 2 * Math.PI - arc.StartAngle;
                    result.AddRange(ClipCircularArc(arc, center, radius, arc.StartAngle, sweep, clipBoundary));
                }
            }
            catch (System.Exception)
            {
                if (IsEntityInsideClip(arc, clipBoundary))
                {
                    result.Add(arc.Clone() as Entity);
                }
            }

            return result;
        }

        /// <summary>
        /// 裁剪圆或圆弧：在与裁剪边界的交点处拆开，保留区域内的圆弧段
        /// </summary>
        private static List<Entity> ClipCircularArc(Entity source, Point3d center, double radius, double startAngle, double sweep, Extents3d clipBoundary)
        {
            // 起点、终点及各交点相对起始角的角度
            List<double> angles = new List<double> { 0, sweep };
            // For a vertical edge at x, cos θ = (x − cx)/r gives the two crossing angles ±acos.
            // For a horizontal edge at y, sin θ = (y − cy)/r gives asin and π − asin. Edges
            // farther than the radius from the centre give none.
            List<double> edgeAngles = new List<double>();
            foreach (double x in new[] { clipBoundary.MinPoint.X, clipBoundary.MaxPoint.X })
            {
                if (Math.Abs(x - center.X) <= radius)
                {
                    double angle = Math.Acos((x - center.X) / radius);
                    edgeAngles.Add(angle);
                    edgeAngles.Add(-angle);
                }
            }
            foreach (double y in new[] { clipBoundary.MinPoint.Y, clipBoundary.MaxPoint.Y })
            {
                if (Math.Abs(y - center.Y) <= radius)
                {
                    double angle = Math.Asin((y - center.Y) / radius);
                    edgeAngles.Add(angle);
                    edgeAngles.Add(Math.PI - angle);
                }
            }
            foreach (double angle in edgeAngles)
            {
                // Turns each crossing into an offset from startAngle in the range [0, 2π);
                // crossings outside the sweep are dropped. The double modulo keeps negative angles
                // positive.
                double relative = ((angle - startAngle) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                if (relative < sweep)
                    angles.Add(relative);
            }
            angles.Sort();

            // 中点在区域内的相邻段连成一段圆弧
            List<double[]> runs = new List<double[]>();
            for (int i = 1; i < angles.Count; i++)
            {
                // Each span between neighbouring angles is tested at its midpoint, since a span
                // lies wholly in or out of the region. Example: centre (10,5), radius 2, region 0
                // to 10 gives angles [0, π/2, 3π/2, 2π]; only the span around π (x = 8) is inside,
                // which leaves the left half.
                double middle = startAngle + (angles[i - 1] + angles[i]) / 2;
                if (!IsPointInsideClip(new Point3d(center.X + radius * Math.Cos(middle), center.Y + radius * Math.Sin(middle), center.Z), clipBoundary))
                    continue;
                // Exact equality works because both values are taken from the same sorted list;
                // adjacent inside spans are joined into one run.
                if (runs.Count > 0 && runs[runs.Count - 1][1] == angles[i - 1])
                    runs[runs.Count - 1][1] = angles[i];
                else
                    runs.Add(new[] { angles[i - 1], angles[i] });
            }

            // 整圆跨过0度的首尾两段合为一段
            if (sweep >= 2 * Math.PI && runs.Count > 1 && runs[0][0] == 0 && runs[runs.Count - 1][1] == sweep)
            {
                // Example: centre (0,5), radius 2, region x 0 to 10 gives runs [0, π/2] and [3π/2,
                // 2π], which are joined into [−π/2, π/2], one arc through angle 0.
                runs[0][0] = runs[runs.Count - 1][0] - sweep;
                runs.RemoveAt(runs.Count - 1);
            }

            List<Entity> result = new List<Entity>();
            foreach (double[] run in runs)
            {
                // Skips runs of near-zero length, such as those left by duplicate crossing angles.
                if (run[1] - run[0] < 1e-9)
                    continue;
                // The run offsets are added back to startAngle to give the arc's start and end
                // angles.
                Arc piece = new Arc(center, radius, startAngle + run[0], startAngle + run[1]);
                CopyEntityProperties(source, piece);
                result.Add(piece);
            }
            return result;
        }

        /// <summary>
        /// 检查点是否在裁剪区域内
        /// </summary>
        private static bool IsPointInsideClip(Point3d point, Extents3d clipBoundary)
        {
            // Edges count as inside; Z is ignored.
            return point.X >= clipBoundary.MinPoint.X &&
                   point.X <= clipBoundary.MaxPoint.X &&
                   point.Y >= clipBoundary.MinPoint.Y &&
                   point.Y <= clipBoundary.MaxPoint.Y;
        }

        /// <summary>
        /// 裁剪带凸度的多段线
        /// </summary>
        private static List<List<Point3d>> ClipPolylineSegments(Autodesk.AutoCAD.DatabaseServices.Polyline polyline, List<Point3d> vertices, Extents3d clipBoundary)
        {
            // The polyline argument is not read. Each segment is clipped to the region, so a part
            // starts or ends where a segment crosses the boundary.
            List<List<Point3d>> result = new List<List<Point3d>>();
            // Collects the vertices of the part being built. It is flushed into the result
            // whenever a clipped segment ends before reaching its original end vertex.
            List<Point3d> currentSegment = new List<Point3d>();

            // 逐段裁剪：线段与边界的交点作为分段的起点或终点
            for (int i = 1; i < vertices.Count; i++)
            {
                Point3d start = vertices[i - 1];
                Point3d end = vertices[i];
                // A segment wholly outside adds nothing. It can only follow a part that was
                // already closed, because a segment that starts inside cannot be rejected.
                if (!ClipSegment(ref start, ref end, clipBoundary))
                {
                    continue;
                }

                if (currentSegment.Count == 0)
                {
                    // The start is added only when a part begins; otherwise it equals the previous
                    // segment's end, which is already in the list.
                    currentSegment.Add(start);
                }
                currentSegment.Add(end);

                // An end point that ClipSegment moved means the segment leaves the region.
                // Example: (5,5),(15,5),(5,8),(6,9) in a 0 to 10 region gives [(5,5),(10,5)] and
                // then [(10,6.5),(5,8),(6,9)].
                if (!end.Equals(vertices[i]))
                {
                    // 线段离开裁剪区域，当前段结束
                    result.Add(new List<Point3d>(currentSegment));
                    currentSegment.Clear();
                }
            }

            // 添加最后一段
            if (currentSegment.Count > 0)
            {
                // The list is handed over without a copy because it is not used again.
                result.Add(currentSegment);
            }

            return result;
        }

        /// <summary>
        /// 检查实体是否完全在裁剪区域内
        /// </summary>
        private static bool IsEntityInsideClip(Entity entity, Extents3d clipBoundary)
        {
            try
            {
                // True only when the whole box lies inside the region; extents that cannot be read
                // give false.
                Extents3d entityExtents = entity.Bounds ?? entity.GeometricExtents;
                return GetClipResult(entityExtents, clipBoundary) == ClipResult.Inside;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// 裁剪结果枚举
        /// </summary>
        private enum ClipResult
        {
            /// <summary>
            /// Relation of an entity's bounding box to the clip region in X and Y; the entity's
            /// real geometry is not examined.
            /// </summary>
            Inside,   // 完全在内部
            Outside,  // 完全在外部
            Intersect // 相交
        }

        /// <summary>
        /// 判断实体边界与裁剪区域的关系
        /// </summary>
        private static ClipResult GetClipResult(Extents3d entityExtents, Extents3d clipBoundary)
        {
            // 完全在内部
            if (entityExtents.MinPoint.X >= clipBoundary.MinPoint.X &&
                entityExtents.MinPoint.Y >= clipBoundary.MinPoint.Y &&
                entityExtents.MaxPoint.X <= clipBoundary.MaxPoint.X &&
                entityExtents.MaxPoint.Y <= clipBoundary.MaxPoint.Y)
            {
                // Inside is tested first and uses inclusive comparisons, so a box that touches an
                // edge from within counts as inside.
                return ClipResult.Inside;
            }

            // 完全在外部
            if (entityExtents.MaxPoint.X < clipBoundary.MinPoint.X ||
                entityExtents.MinPoint.X > clipBoundary.MaxPoint.X ||
                entityExtents.MaxPoint.Y < clipBoundary.MinPoint.Y ||
                entityExtents.MinPoint.Y > clipBoundary.MaxPoint.Y)
            {
                // The strict comparisons make a box that only touches the region from outside
                // Intersect. Example: X from 10 to 12 against a 0 to 10 region is neither Inside
                // nor Outside.
                return ClipResult.Outside;
            }

            // 相交
            return ClipResult.Intersect;
        }
    }
}
