// Stand-in for the ACadSharp library (not served here), with only the members that
// CadEngineeringProvider calls. DxfReader reads ASCII DXF for real (header units and extents,
// blocks, LINE, LWPOLYLINE, POLYLINE, ARC, TEXT, MTEXT, INSERT with attributes, DIMENSION);
// DwgReader cannot read the binary DWG format and says so.
using System.Globalization;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using ACadSharp.Types.Units;
using CSMath;

namespace CSMath
{
    public readonly record struct XY(double X, double Y);
    public readonly record struct XYZ(double X, double Y, double Z);
}

namespace ACadSharp.Types.Units
{
    public enum UnitsType { Unitless = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7, Decimeters = 14 }
}

namespace ACadSharp
{
    public sealed class Layer { public string Name { get; init; } = "0"; }
    public sealed class BlockRecord { public string Name { get; init; } = ""; public List<Entity> Entities { get; } = []; }
    public sealed class CadHeader
    {
        public UnitsType InsUnits { get; set; }
        public XYZ ModelSpaceExtMin { get; set; }
        public XYZ ModelSpaceExtMax { get; set; }
    }
    public sealed class ModelSpace { public List<Entity> Entities { get; } = []; }
    public sealed class CadDocument
    {
        public CadHeader Header { get; } = new();
        public ModelSpace ModelSpace { get; } = new();
    }
}

namespace ACadSharp.Entities
{
    public abstract class Entity
    {
        public ulong Handle { get; set; }
        public Layer? Layer { get; set; }
        public bool IsInvisible { get; set; }
        internal abstract Entity Transform(Func<XYZ, XYZ> point, double scale, double rotation);
    }
    public sealed class Line : Entity
    {
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
        internal override Entity Transform(Func<XYZ, XYZ> p, double s, double r) => new Line { Handle = Handle, Layer = Layer, IsInvisible = IsInvisible, StartPoint = p(StartPoint), EndPoint = p(EndPoint) };
    }
    public sealed class LwPolyline : Entity
    {
        public sealed record Vertex(XY Location, double Bulge);
        public List<Vertex> Vertices { get; } = [];
        public bool IsClosed { get; set; }
        public double Elevation { get; set; }
        public XYZ Normal { get; set; } = new(0, 0, 1);
        internal override Entity Transform(Func<XYZ, XYZ> p, double s, double r)
        {
            var copy = new LwPolyline { Handle = Handle, Layer = Layer, IsInvisible = IsInvisible, IsClosed = IsClosed, Normal = Normal, Elevation = p(new XYZ(0, 0, Elevation)).Z };
            foreach (var v in Vertices) { var moved = p(new XYZ(v.Location.X, v.Location.Y, Elevation)); copy.Vertices.Add(new Vertex(new XY(moved.X, moved.Y), v.Bulge)); }
            return copy;
        }
    }
    public sealed class Polyline3D : Entity
    {
        public sealed record Vertex(XYZ Location);
        public List<Vertex> Vertices { get; } = [];
        public bool IsClosed { get; set; }
        internal override Entity Transform(Func<XYZ, XYZ> p, double s, double r)
        {
            var copy = new Polyline3D { Handle = Handle, Layer = Layer, IsInvisible = IsInvisible, IsClosed = IsClosed };
            copy.Vertices.AddRange(Vertices.Select(v => new Vertex(p(v.Location))));
            return copy;
        }
    }
    public sealed class Polyline2D : Entity
    {
        internal override Entity Transform(Func<XYZ, XYZ> p, double s, double r) => new Polyline2D { Handle = Handle, Layer = Layer, IsInvisible = IsInvisible };
    }
    public sealed class Arc : Entity
    {
        public XYZ Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public XYZ Normal { get; set; } = new(0, 0, 1);
        internal override Entity Transform(Func<XYZ, XYZ> p, double s, double r) => new Arc { Handle = Handle, Layer = Layer, IsInvisible = IsInvisible, Normal = Normal, Center = p(Center), Radius = Radius * s, StartAngle = StartAngle + r, EndAngle = EndAngle + r };
    }
    public sealed class TextEntity : Entity
    {
        public string Value { get; set; } = "";
        public XYZ InsertPoint { get; set; }
        internal override Entity Transform(Func<XYZ, XYZ> p, double s, double r) => new TextEntity { Handle = Handle, Layer = Layer, IsInvisible = IsInvisible, Value = Value, InsertPoint = p(InsertPoint) };
    }
    public sealed class MText : Entity
    {
        public string Value { get; set; } = "";
        // Drops the inline formatting codes (\P paragraph, \A1; alignment, {\f…;}, braces).
        public string PlainText => Regex.Replace(Regex.Replace(Value.Replace("\\P", "\n"), @"\\[A-Za-z][^;\\{}]*;", ""), @"[{}]", "");
        public XYZ InsertPoint { get; set; }
        internal override Entity Transform(Func<XYZ, XYZ> p, double s, double r) => new MText { Handle = Handle, Layer = Layer, IsInvisible = IsInvisible, Value = Value, InsertPoint = p(InsertPoint) };
    }
    public sealed class Dimension : Entity
    {
        public double Measurement { get; set; }
        public string? Text { get; set; }
        public XYZ TextMiddlePoint { get; set; }
        internal override Entity Transform(Func<XYZ, XYZ> p, double s, double r) => new Dimension { Handle = Handle, Layer = Layer, IsInvisible = IsInvisible, Measurement = Measurement * s, Text = Text, TextMiddlePoint = p(TextMiddlePoint) };
    }
    public sealed class AttributeEntity { public string Tag { get; init; } = ""; public string Value { get; init; } = ""; }
    public sealed class Insert : Entity
    {
        public BlockRecord Block { get; set; } = new();
        public XYZ InsertPoint { get; set; }
        public XYZ Scale { get; set; } = new(1, 1, 1);
        public double Rotation { get; set; }
        public int RowCount { get; set; } = 1;
        public int ColumnCount { get; set; } = 1;
        public List<AttributeEntity> Attributes { get; } = [];
        // The block's entities placed in model space: scaled, rotated about the block origin, moved to the insert point.
        public IEnumerable<Entity> Explode()
        {
            double cos = Math.Cos(Rotation), sin = Math.Sin(Rotation);
            XYZ Place(XYZ v) { double x = v.X * Scale.X, y = v.Y * Scale.Y; return new XYZ(InsertPoint.X + x * cos - y * sin, InsertPoint.Y + x * sin + y * cos, InsertPoint.Z + v.Z * Scale.Z); }
            return Block.Entities.Select(entity => entity.Transform(Place, Math.Abs(Scale.X), Rotation));
        }
        internal override Entity Transform(Func<XYZ, XYZ> p, double s, double r)
        {
            var copy = new Insert { Handle = Handle, Layer = Layer, IsInvisible = IsInvisible, Block = Block, InsertPoint = p(InsertPoint), Scale = new XYZ(Scale.X * s, Scale.Y * s, Scale.Z * s), Rotation = Rotation + r, RowCount = RowCount, ColumnCount = ColumnCount };
            copy.Attributes.AddRange(Attributes);
            return copy;
        }
    }
}

namespace ACadSharp.IO
{
    public enum NotificationType { Warning, Error, NotImplemented }
    public sealed class NotificationEventArgs(NotificationType type, string message) : EventArgs
    {
        public NotificationType NotificationType { get; } = type;
        public string Message { get; } = message;
    }
    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    public interface ICadReader : IDisposable
    {
        event NotificationEventHandler? OnNotification;
        CadDocument Read();
    }

    public sealed class DwgReader(string path, NotificationEventHandler? notification) : ICadReader
    {
        public event NotificationEventHandler? OnNotification = notification;
        /// <summary>
        /// ACadSharp's own DwgReader reads binary DWG files; this stub reads nothing and throws
        /// NotSupportedException for every file, so a document can only come from DXF here.
        /// </summary>
        public CadDocument Read() => throw new NotSupportedException($"The binary DWG format of '{Path.GetFileName(path)}' cannot be read here; save the drawing as DXF.");
        public void Dispose() { }
    }

    public sealed class DxfReader(string path, NotificationEventHandler? notification) : ICadReader
    {
        public event NotificationEventHandler? OnNotification = notification;
        private readonly List<(int Code, string Value)> pairs = [];
        private int at;

        public void Dispose() { }

        public CadDocument Read()
        {
            var lines = File.ReadAllLines(path);
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                // Only ASCII DXF is accepted: a code line that is not an integer, as in binary DXF
                // (which ACadSharp's DxfReader also reads), throws InvalidDataException here.
                if (!int.TryParse(lines[i].Trim(), out int code)) throw new InvalidDataException($"'{Path.GetFileName(path)}' is not an ASCII DXF file (line {i + 1}).");
                pairs.Add((code, lines[i + 1].Trim()));
            }
            var document = new CadDocument();
            var blocks = new Dictionary<string, BlockRecord>(StringComparer.OrdinalIgnoreCase);
            var pending = new List<(Insert Insert, string Block)>();
            while (at < pairs.Count)
            {
                if (pairs[at] != (0, "SECTION")) { at++; continue; }
                string section = pairs[++at].Value; at++;
                if (section == "HEADER") ReadHeader(document.Header);
                else if (section == "BLOCKS") ReadBlocks(blocks, pending);
                else if (section == "ENTITIES") document.ModelSpace.Entities.AddRange(ReadEntities("ENDSEC", pending));
            }
            foreach (var (insert, name) in pending)
            {
                if (blocks.TryGetValue(name, out var block)) insert.Block = block;
                else Notify(NotificationType.Warning, $"Block '{name}' is not defined.");
            }
            return document;
        }

        private void Notify(NotificationType type, string message) => OnNotification?.Invoke(this, new NotificationEventArgs(type, message));

        private static double Number(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only $INSUNITS, $EXTMIN and $EXTMAX are taken from the HEADER section, whereas ACadSharp
        /// fills many more header variables.
        /// </summary>
        private void ReadHeader(CadHeader header)
        {
            string variable = "";
            double[] point = new double[3];
            for (; at < pairs.Count && pairs[at] != (0, "ENDSEC"); at++)
            {
                var (code, value) = pairs[at];
                if (code == 9) { variable = value; point = new double[3]; continue; }
                if (variable == "$INSUNITS" && code == 70) header.InsUnits = (UnitsType)int.Parse(value, CultureInfo.InvariantCulture);
                if (variable is "$EXTMIN" or "$EXTMAX" && code is 10 or 20 or 30)
                {
                    point[code / 10 - 1] = Number(value);
                    var xyz = new XYZ(point[0], point[1], point[2]);
                    if (variable == "$EXTMIN") header.ModelSpaceExtMin = xyz; else header.ModelSpaceExtMax = xyz;
                }
            }
        }

        private void ReadBlocks(Dictionary<string, BlockRecord> blocks, List<(Insert, string)> pending)
        {
            while (at < pairs.Count && pairs[at] != (0, "ENDSEC"))
            {
                if (pairs[at] != (0, "BLOCK")) { at++; continue; }
                var fields = Fields();
                var block = new BlockRecord { Name = fields.GetValueOrDefault(2, [""])[0] };
                block.Entities.AddRange(ReadEntities("ENDBLK", pending));
                blocks[block.Name] = block;
            }
        }

        // The group codes of the record that starts at the current "0" pair, leaving `at` on the next record.
        private Dictionary<int, List<string>> Fields()
        {
            var fields = new Dictionary<int, List<string>>();
            for (at++; at < pairs.Count && pairs[at].Code != 0; at++)
            {
                if (!fields.TryGetValue(pairs[at].Code, out var values)) fields[pairs[at].Code] = values = [];
                values.Add(pairs[at].Value);
            }
            return fields;
        }

        private IEnumerable<Entity> ReadEntities(string end, List<(Insert, string)> pending)
        {
            var entities = new List<Entity>();
            while (at < pairs.Count && pairs[at] != (0, end))
            {
                string kind = pairs[at].Value;
                int start = at;
                var fields = Fields();
                double N(int code, int index = 0, double fallback = 0) => fields.TryGetValue(code, out var v) && v.Count > index ? Number(v[index]) : fallback;
                string S(int code) => fields.TryGetValue(code, out var v) ? string.Concat(v) : "";
                XYZ P(int code, int index = 0) => new(N(code, index), N(code + 10, index), N(code + 20, index));
                Entity? entity = kind switch
                {
                    "LINE" => new Line { StartPoint = P(10), EndPoint = P(11) },
                    "ARC" => new Arc { Center = P(10), Radius = N(40), StartAngle = N(50) * Math.PI / 180, EndAngle = N(51) * Math.PI / 180, Normal = new XYZ(N(210), N(220), N(230, 0, 1)) },
                    "TEXT" => new TextEntity { Value = S(1), InsertPoint = P(10) },
                    "MTEXT" => new MText { Value = S(3) + S(1), InsertPoint = P(10) },
                    "DIMENSION" => new Dimension { Measurement = N(42), Text = fields.ContainsKey(1) ? S(1) : null, TextMiddlePoint = P(11) },
                    "LWPOLYLINE" => Polyline(fields, pairs.GetRange(start + 1, at - start - 1)),
                    "POLYLINE" => ReadPolyline(fields),
                    "INSERT" => ReadInsert(fields, pending),
                    _ => null,
                };
                if (entity is null)
                {
                    // A kind not in the switch above, such as CIRCLE or SPLINE, which ACadSharp
                    // reads as entities, yields no entity here, only a NotImplemented
                    // notification. ATTRIB, SEQEND, VERTEX and ENDBLK are passed over without one.
                    if (kind is not ("ATTRIB" or "SEQEND" or "VERTEX" or "ENDBLK")) Notify(NotificationType.NotImplemented, $"Entity {kind} is not read.");
                    continue;
                }
                entity.Handle = fields.TryGetValue(5, out var handle) && ulong.TryParse(handle[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h) ? h : 0;
                entity.Layer = new Layer { Name = fields.TryGetValue(8, out var layer) ? layer[0] : "0" };
                entity.IsInvisible = N(60) == 1;
                entities.Add(entity);
            }
            if (at < pairs.Count) Fields();
            return entities;
        }

        // Vertices come in order as 10/20 pairs, each followed by its own bulge (42) where it has one.
        private static LwPolyline Polyline(Dictionary<int, List<string>> fields, List<(int Code, string Value)> raw)
        {
            double N(int code, double fallback = 0) => fields.TryGetValue(code, out var v) ? Number(v[0]) : fallback;
            var polyline = new LwPolyline { IsClosed = ((int)N(70) & 1) != 0, Elevation = N(38), Normal = new XYZ(N(210), N(220), N(230, 1)) };
            double x = 0;
            foreach (var (code, value) in raw)
            {
                if (code == 10) x = Number(value);
                else if (code == 20) polyline.Vertices.Add(new LwPolyline.Vertex(new XY(x, Number(value)), 0));
                else if (code == 42 && polyline.Vertices.Count > 0) polyline.Vertices[^1] = polyline.Vertices[^1] with { Bulge = Number(value) };
            }
            return polyline;
        }

        private Entity ReadPolyline(Dictionary<int, List<string>> fields)
        {
            int flags = fields.TryGetValue(70, out var f) ? int.Parse(f[0], CultureInfo.InvariantCulture) : 0;
            var vertices = new List<XYZ>();
            while (at < pairs.Count && pairs[at] != (0, "SEQEND") && pairs[at].Value == "VERTEX" && pairs[at].Code == 0)
            {
                var v = Fields();
                double N(int code) => v.TryGetValue(code, out var x) ? Number(x[0]) : 0;
                vertices.Add(new XYZ(N(10), N(20), N(30)));
            }
            if (at < pairs.Count && pairs[at] == (0, "SEQEND")) Fields();
            // A POLYLINE without the 3D flag (8) becomes a Polyline2D with no vertices in this
            // stub, whereas ACadSharp's Polyline2D keeps the vertices read from the file.
            if ((flags & 8) == 0) return new Polyline2D();
            var polyline = new Polyline3D { IsClosed = (flags & 1) != 0 };
            polyline.Vertices.AddRange(vertices.Select(v => new Polyline3D.Vertex(v)));
            return polyline;
        }

        private Insert ReadInsert(Dictionary<int, List<string>> fields, List<(Insert, string)> pending)
        {
            double N(int code, double fallback = 0) => fields.TryGetValue(code, out var v) ? Number(v[0]) : fallback;
            var insert = new Insert
            {
                InsertPoint = new XYZ(N(10), N(20), N(30)),
                Scale = new XYZ(N(41, 1), N(42, 1), N(43, 1)),
                Rotation = N(50) * Math.PI / 180,
                ColumnCount = (int)N(70, 1),
                RowCount = (int)N(71, 1),
            };
            pending.Add((insert, fields.TryGetValue(2, out var name) ? name[0] : ""));
            if (N(66) != 1) return insert;
            while (at < pairs.Count && pairs[at] == (0, "ATTRIB"))
            {
                var a = Fields();
                insert.Attributes.Add(new AttributeEntity { Tag = a.TryGetValue(2, out var t) ? t[0] : "", Value = a.TryGetValue(1, out var v) ? v[0] : "" });
            }
            if (at < pairs.Count && pairs[at] == (0, "SEQEND")) Fields();
            return insert;
        }
    }
}
