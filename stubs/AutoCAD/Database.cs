// Stand-in for AutoCAD's .NET API (AutoCAD can't be had here): an in-memory drawing database with
// symbol tables and transactions, saved as a plain JSON text file under the .dwg name it is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite, ForNotify }
    public enum DuplicateRecordCloning { NotApplicable, Ignore, Replace, Mangle }
    public enum DwgVersion { Current, AC1032 }
    public enum FileOpenMode { OpenTryForReadShare, OpenForReadAndAllShare, OpenForReadAndWriteNoShare, OpenForReadAndReadShare }

    [JsonConverter(typeof(ObjectIdConverter))]
    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle) { Database = database; Handle = handle; }

        public static readonly ObjectId Null = default(ObjectId);

        public Database Database { get; }
        internal long Handle { get; }
        public bool IsNull => Handle == 0;
        internal DBObject Object => IsNull ? null : Database.Objects[Handle];

        public bool Equals(ObjectId other) => Handle == other.Handle && Database == other.Database;
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => Handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => $"({Handle})";
    }

    internal class ObjectIdConverter : JsonConverter
    {
        [ThreadStatic] internal static Database Loading;

        public override bool CanConvert(Type objectType) => objectType == typeof(ObjectId);
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(((ObjectId)value).Handle);
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            => new ObjectId(Loading, Convert.ToInt64(reader.Value));
    }

    public class ObjectIdCollection : IEnumerable
    {
        private readonly List<ObjectId> _ids;

        public ObjectIdCollection() { _ids = new List<ObjectId>(); }
        public ObjectIdCollection(ObjectId[] ids) { _ids = new List<ObjectId>(ids); }

        public int Count => _ids.Count;
        public ObjectId this[int index] => _ids[index];
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public void Clear() => _ids.Clear();
        public void CopyTo(ObjectId[] array, int index) => _ids.CopyTo(array, index);
        public IEnumerator GetEnumerator() => _ids.GetEnumerator();
    }

    /// <summary>
    /// Stays empty because no source and clone pairs are recorded in it, unlike AutoCAD's
    /// IdMapping, which WblockCloneObjects fills with those pairs.
    /// </summary>
    public class IdMapping
    {
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }

        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }

        internal static Extents3d? Of(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) return null;
            return new Extents3d(new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                                 new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
        }

        internal IEnumerable<Point3d> Corners()
        {
            yield return MinPoint;
            yield return new Point3d(MaxPoint.X, MinPoint.Y, MinPoint.Z);
            yield return new Point3d(MinPoint.X, MaxPoint.Y, MaxPoint.Z);
            yield return MaxPoint;
        }

        internal bool Meets(Extents3d other) => MinPoint.X <= other.MaxPoint.X && MaxPoint.X >= other.MinPoint.X
                                                && MinPoint.Y <= other.MaxPoint.Y && MaxPoint.Y >= other.MinPoint.Y;
    }

    public abstract class DBObject : IDisposable
    {
        [JsonProperty] internal long Handle;
        [JsonProperty] internal long OwnerHandle;

        [JsonIgnore] public Database Database { get; internal set; }
        [JsonIgnore] public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(Database, Handle);
        [JsonIgnore] public ObjectId OwnerId => Database == null || OwnerHandle == 0 ? ObjectId.Null : new ObjectId(Database, OwnerHandle);

        /// <summary>
        /// Both do nothing, unlike AutoCAD, where they change the mode the object is open in; here
        /// any object can be changed at any time.
        /// </summary>
        public void UpgradeOpen() { }
        public void DowngradeOpen() { }

        /// <summary>Takes the object out of its drawing and of the block that owns it.</summary>
        public void Erase()
        {
            (OwnerId.Object as BlockTableRecord)?.Entities.Remove(ObjectId);
            // The object leaves the drawing at once, unlike AutoCAD, where an erased object stays
            // in the database marked as erased; here a later lookup of its id throws
            // KeyNotFoundException.
            Database.Objects.Remove(Handle);
        }
        public void Dispose() { }

        public virtual object Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.Handle = 0;
            copy.OwnerHandle = 0;
            copy.Database = null;
            return copy;
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        [JsonProperty] internal List<ObjectId> Records = new List<ObjectId>();

        public bool Has(string name) => Find(name) != null;

        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new Runtime.Exception("eKeyNotFound: " + name);

        /// <summary>
        /// Nothing checks for a name already in the table, unlike AutoCAD, which throws
        /// eDuplicateRecordName.
        /// </summary>
        public ObjectId Add(SymbolTableRecord record)
        {
            Database.AddObject(record, Handle);
            Records.Add(record.ObjectId);
            return record.ObjectId;
        }

        public IEnumerator GetEnumerator() => Records.GetEnumerator();

        internal SymbolTableRecord Find(string name)
            => Records.Select(id => (SymbolTableRecord)id.Object).FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }
    public class TextStyleTable : SymbolTable { }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
    }

    public class LinetypeTableRecord : SymbolTableRecord { }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; }
        public string BigFontFileName { get; set; }
        public double TextSize { get; set; }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";

        [JsonProperty] internal List<ObjectId> Entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            Database.AddObject(entity, Handle);
            Entities.Add(entity.ObjectId);
            return entity.ObjectId;
        }

        public IEnumerator GetEnumerator() => Entities.ToList().GetEnumerator();

        public override object Clone()
        {
            var copy = (BlockTableRecord)base.Clone();
            copy.Entities = new List<ObjectId>();
            return copy;
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.BlockTable[BlockTableRecord.ModelSpace];
    }

    public class Transaction : IDisposable
    {
        /// <summary>
        /// The mode is ignored and the object itself is handed out; a null id gives null here,
        /// unlike AutoCAD, which throws.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Object;
        /// <summary>
        /// AddNewlyCreatedDBObject, Commit and Abort do nothing, so changes hold as soon as they
        /// are made and Abort undoes none of them, unlike AutoCAD.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        public void Abort() { }
        public void Dispose() { }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    public class Database : IDisposable
    {
        private static readonly JsonSerializerSettings FileFormat = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Formatting.Indented,
            ContractResolver = new StoredMembers(),
        };

        [JsonProperty] internal SortedDictionary<long, DBObject> Objects = new SortedDictionary<long, DBObject>();
        [JsonProperty] private long _next = 1;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            if (!buildDefaultDrawing) return;
            BlockTableId = AddObject(new BlockTable(), 0);
            LayerTableId = AddObject(new LayerTable(), 0);
            LinetypeTableId = AddObject(new LinetypeTable(), 0);
            TextStyleTableId = AddObject(new TextStyleTable(), 0);
            // Only the model space block is made, unlike AutoCAD's default drawing, which also has
            // paper space blocks.
            BlockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            LayerTable.Add(new LayerTableRecord { Name = "0" });
            foreach (var name in new[] { "ByLayer", "ByBlock", "Continuous" })
                LinetypeTable.Add(new LinetypeTableRecord { Name = name });
            TextStyleTable.Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt.shx" });
        }

        [JsonIgnore] public string Filename { get; private set; } = "";
        [JsonProperty] public ObjectId BlockTableId { get; private set; }
        [JsonProperty] public ObjectId LayerTableId { get; private set; }
        [JsonProperty] public ObjectId LinetypeTableId { get; private set; }
        [JsonProperty] public ObjectId TextStyleTableId { get; private set; }
        [JsonIgnore] public TransactionManager TransactionManager { get; } = new TransactionManager();

        internal BlockTable BlockTable => (BlockTable)BlockTableId.Object;
        internal LayerTable LayerTable => (LayerTable)LayerTableId.Object;
        internal LinetypeTable LinetypeTable => (LinetypeTable)LinetypeTableId.Object;
        internal TextStyleTable TextStyleTable => (TextStyleTable)TextStyleTableId.Object;
        internal BlockTableRecord ModelSpaceRecord => (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(this).Object;

        internal ObjectId AddObject(DBObject obj, long ownerHandle)
        {
            obj.Database = this;
            obj.Handle = _next++;
            obj.OwnerHandle = ownerHandle;
            Objects[obj.Handle] = obj;
            return obj.ObjectId;
        }

        /// <summary>
        /// The version is ignored and the drawing is written as JSON text, unlike AutoCAD, which
        /// writes a DWG file.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            File.WriteAllText(fileName, JsonConvert.SerializeObject(this, FileFormat));
            Filename = fileName;
        }

        /// <summary>
        /// Reads only the JSON that SaveAs writes, unlike AutoCAD, which reads DWG; the mode,
        /// conversion flag and password are ignored.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            ObjectIdConverter.Loading = this;
            Objects.Clear();
            JsonConvert.PopulateObject(File.ReadAllText(fileName), this, FileFormat);
            foreach (var obj in Objects.Values) obj.Database = this;
            Filename = fileName;
        }

        public void LoadLineTypeFile(string linetypeName, string fileName)
        {
            // The file is not read and the record gets only the name, unlike AutoCAD, which loads
            // the definition from the .lin file.
            if (!LinetypeTable.Has(linetypeName))
                LinetypeTable.Add(new LinetypeTableRecord { Name = linetypeName });
        }

        /// <summary>Copies the entities into the target's model space.</summary>
        public void Wblock(Database target, ObjectIdCollection ids, Point3d basePoint, DuplicateRecordCloning cloning)
        {
            // The cloning mode is ignored here and in WblockCloneObjects: a record whose name the
            // target already has is kept, unlike AutoCAD, where Replace overwrites it.
            foreach (ObjectId id in ids) target.CopyIn((Entity)id.Object, target.ModelSpaceRecord);
        }

        /// <summary>Copies the entities into the given block of another (or this) drawing.</summary>
        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping idMap, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            var block = (BlockTableRecord)owner.Object;
            foreach (ObjectId id in ids) block.Database.CopyIn((Entity)id.Object, block);
        }

        /// <summary>Makes block <paramref name="blockName"/> from the source's model space, with its layers and text styles.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            foreach (ObjectId id in dataBase.LayerTable) CopyRecord(LayerTable, (SymbolTableRecord)id.Object);
            foreach (ObjectId id in dataBase.TextStyleTable) CopyRecord(TextStyleTable, (SymbolTableRecord)id.Object);
            var block = (BlockTableRecord)BlockTable.Find(blockName);
            if (block == null)
                BlockTable.Add(block = new BlockTableRecord { Name = blockName });
            block.Entities.Clear();
            foreach (ObjectId id in dataBase.ModelSpaceRecord) CopyIn((Entity)id.Object, block);
            return block.ObjectId;
        }

        /// <summary>Appends a copy of an entity of any drawing to a block of this one, with the records it names.</summary>
        private void CopyIn(Entity entity, BlockTableRecord block)
        {
            var source = entity.Database;
            CopyRecord(LayerTable, source.LayerTable.Find(entity.Layer));
            CopyRecord(LinetypeTable, source.LinetypeTable.Find(entity.Linetype));
            if (entity is DBText text) CopyRecord(TextStyleTable, source.TextStyleTable.Find(text.TextStyleName));
            if (entity is MText mtext) CopyRecord(TextStyleTable, source.TextStyleTable.Find(mtext.TextStyleName));
            if (entity is BlockReference reference && source != this && !BlockTable.Has(reference.Name))
            {
                var definition = (BlockTableRecord)source.BlockTable.Find(reference.Name);
                var copy = (BlockTableRecord)definition.Clone();
                BlockTable.Add(copy);
                foreach (ObjectId id in definition) CopyIn((Entity)id.Object, copy);
            }
            var clone = (Entity)entity.Clone();
            block.AppendEntity(clone);
            if (clone is Polyline2d polyline)
                polyline.Vertices = ((Polyline2d)entity).Vertices.Select(id => AddObject((DBObject)id.Object.Clone(), polyline.Handle)).ToList();
        }

        private static void CopyRecord(SymbolTable table, SymbolTableRecord record)
        {
            if (record != null && !table.Has(record.Name))
                table.Add((SymbolTableRecord)record.Clone());
        }

        public void Dispose() { }

        /// <summary>Writes the members that hold a drawing's data: settable properties and [JsonProperty] ones.</summary>
        private class StoredMembers : DefaultContractResolver
        {
            protected override JsonContract CreateContract(Type objectType)
                => typeof(DBObject).IsAssignableFrom(objectType) ? CreateObjectContract(objectType) : base.CreateContract(objectType);

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (member.GetCustomAttribute<JsonPropertyAttribute>() != null) property.Readable = property.Writable = true;
                if (!property.Writable && typeof(DBObject).IsAssignableFrom(member.DeclaringType)) property.ShouldSerialize = _ => false;
                return property;
            }
        }
    }
}
