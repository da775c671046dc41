// Stand-in (remplacement minimal) du toolkit xBIM (Xbim.Ifc.IfcStore) : seuls les membres appelés par
// MelriLix (IfcValidator, IfcExtractor). Ouvre un fichier IFC STEP (IFC2X3, IFC4), résout les
// références #id (une référence absente vaut null) et construit les attributs inverses à partir des
// entités de relation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xbim.Common;
using Xbim.Common.Step21;
using Xbim.Ifc4.Interfaces;

namespace Xbim.Ifc
{
    public class IfcStore : IDisposable
    {
        // Classes d'entités connues, repérées par leur nom IFC en majuscules (IFCWALL -> IfcWall)
        private static readonly Dictionary<string, Type> Classes = typeof(IfcEntity).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(IfcEntity).IsAssignableFrom(t) && t.Name.StartsWith("Ifc"))
            .ToDictionary(t => t.Name.ToUpperInvariant());

        private readonly Dictionary<int, IfcEntity> _entities = new Dictionary<int, IfcEntity>();
        private Dictionary<(int, string), List<IfcEntity>>? _inverses;

        public XbimSchemaVersion SchemaVersion { get; }
        public IEntityCollection Instances { get; }

        private IfcStore(XbimSchemaVersion version, List<StepRecord> records)
        {
            SchemaVersion = version;
            foreach (var r in records)
            {
                IfcEntity e = Classes.TryGetValue(r.Name, out var type)
                    ? (IfcEntity)Activator.CreateInstance(type, true)!
                    // Tous les types d'objets (IfcWallType, IfcPlateType...) se lisent comme IfcElementType
                    : r.Name.EndsWith("TYPE") ? new IfcElementType() : new UnknownEntity();
                e.Store = this;
                e.EntityLabel = r.Label;
                e.ExpressName = r.Name;
                e.Args = r.Args;
                _entities[r.Label] = e;
            }
            Instances = new EntityCollection(_entities.Values.OrderBy(e => e.EntityLabel).ToList());
        }

        /// <summary>Ouvre un fichier IFC (STEP) ; lève une exception si ce n'est pas un fichier STEP lisible.</summary>
        public static IfcStore Open(string path)
        {
            string text;
            // Partage en lecture/écriture : d'autres lecteurs (en-tête du validateur) peuvent rouvrir le fichier
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fs, Encoding.UTF8, true))
                text = reader.ReadToEnd();

            var (schemas, records) = StepParser.Parse(text);
            var schema = schemas.FirstOrDefault()?.ToUpperInvariant() ?? "";
            var version = schema.StartsWith("IFC2X3") ? XbimSchemaVersion.Ifc2X3
                : schema.StartsWith("IFC4X3") ? XbimSchemaVersion.Ifc4x3
                : schema.StartsWith("IFC4X1") ? XbimSchemaVersion.Ifc4x1
                : schema.StartsWith("IFC4") ? XbimSchemaVersion.Ifc4
                : XbimSchemaVersion.Unsupported;
            return new IfcStore(version, records);
        }

        public void Dispose()
        {
            _entities.Clear();
            _inverses = null;
        }

        /// <summary>Valeur brute -> entité (#id), valeur typée (IIfcValue / ensemble de Psets) ou valeur simple.</summary>
        internal object? Resolve(object? raw)
        {
            switch (raw)
            {
                case StepRef r:
                    return _entities.TryGetValue(r.Label, out var e) ? e : null;
                case StepTyped t when t.Name == "IFCPROPERTYSETDEFINITIONSET":
                    return new IfcPropertySetDefinitionSet(t.Args.SelectMany(a => a is List<object?> l ? l : new List<object?> { a })
                        .Select(Resolve).OfType<IIfcPropertySetDefinition>().ToList());
                case StepTyped t:
                    var v = Plain(t.Args.Count > 0 ? t.Args[0] : null);
                    return t.Name switch
                    {
                        "IFCLENGTHMEASURE" => new IfcLengthMeasure(v),
                        "IFCPOSITIVELENGTHMEASURE" => new IfcPositiveLengthMeasure(v),
                        "IFCAREAMEASURE" => new IfcAreaMeasure(v),
                        "IFCVOLUMEMEASURE" => new IfcVolumeMeasure(v),
                        _ => new IfcSimpleValue(v)
                    };
                default:
                    return raw;
            }
        }

        // .T./.F. -> bool, .U. -> null, autre énumération -> son nom
        internal static object? Plain(object? raw) => raw switch
        {
            StepEnum { Name: "T" } => true,
            StepEnum { Name: "F" } => false,
            StepEnum { Name: "U" } => null,
            StepEnum en => en.Name,
            StepTyped t => Plain(t.Args.Count > 0 ? t.Args[0] : null),
            _ => raw
        };

        internal IEnumerable<IfcEntity> Inverse(IfcEntity target, string name)
        {
            if (_inverses == null)
            {
                // Index construit une fois, au premier attribut inverse lu
                var index = new Dictionary<(int, string), List<IfcEntity>>();
                foreach (var rel in _entities.Values)
                    foreach (var (arg, inverseName) in rel.InverseLinks)
                        foreach (var t in rel.Targets(arg))
                        {
                            if (!index.TryGetValue((t.EntityLabel, inverseName), out var list))
                                index[(t.EntityLabel, inverseName)] = list = new List<IfcEntity>();
                            list.Add(rel);
                        }
                _inverses = index;
            }
            return _inverses.TryGetValue((target.EntityLabel, name), out var found) ? found : Enumerable.Empty<IfcEntity>();
        }

        private sealed class EntityCollection : IEntityCollection
        {
            private readonly List<IfcEntity> _list;
            public EntityCollection(List<IfcEntity> list) { _list = list; }
            public IEnumerable<T> OfType<T>() => Enumerable.OfType<T>(_list);
            public IEnumerator<IPersistEntity> GetEnumerator() => _list.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    /// <summary>
    /// Entité IFC : les attributs se lisent par position dans la liste STEP (ordre EXPRESS, attributs
    /// hérités d'abord) ; les positions utilisées sont dans IfcEntities.cs.
    /// </summary>
    internal abstract class IfcEntity : IPersistEntity
    {
        private static readonly (int, string)[] NoLinks = new (int, string)[0];

        internal IfcStore Store = null!;
        internal List<object?> Args = null!;
        internal string ExpressName = "";
        public int EntityLabel { get; internal set; }

        protected bool IsIfc2X3 => Store.SchemaVersion == XbimSchemaVersion.Ifc2X3;

        /// <summary>Attributs de relation : (position, nom de l'inverse sur l'entité visée).</summary>
        internal virtual (int Arg, string Name)[] InverseLinks => NoLinks;

        protected object? Raw(int i) => i >= 0 && i < Args.Count ? Args[i] : null;

        protected T? Get<T>(int i) where T : class => Store.Resolve(Raw(i)) as T;

        protected string? Str(int i) => IfcStore.Plain(Raw(i)) switch
        {
            string s => s,
            double d => d.ToString(CultureInfo.InvariantCulture),
            long l => l.ToString(CultureInfo.InvariantCulture),
            bool b => b.ToString(),
            _ => null
        };

        protected double? Num(int i) => ToDouble(Raw(i));

        protected static double? ToDouble(object? o) => IfcStore.Plain(o) switch
        {
            double d => d,
            long l => l,
            _ => null
        };

        protected IEnumerable<T> Many<T>(int i) =>
            Raw(i) is List<object?> l ? l.Select(Store.Resolve).OfType<T>().ToList() : Enumerable.Empty<T>();

        protected IEnumerable<double> Nums(int i) =>
            Raw(i) is List<object?> l ? l.Select(ToDouble).Where(d => d.HasValue).Select(d => d!.Value).ToList() : Enumerable.Empty<double>();

        protected TEnum? Enum<TEnum>(int i) where TEnum : struct, System.Enum =>
            Raw(i) is StepEnum e && System.Enum.TryParse<TEnum>(e.Name, out var v) ? v : null;

        protected IEnumerable<T> Inverse<T>(string name) => Store.Inverse(this, name).OfType<T>();

        internal IEnumerable<IfcEntity> Targets(int i) => Raw(i) is List<object?> l
            ? l.Select(Store.Resolve).OfType<IfcEntity>()
            : Store.Resolve(Raw(i)) is IfcEntity e ? new[] { e } : Enumerable.Empty<IfcEntity>();

        public override string ToString() => $"#{EntityLabel}={ExpressName}";
    }

    /// <summary>Entité d'une classe non lue par MelriLix : présente (référence non nulle) mais sans attribut.</summary>
    internal sealed class UnknownEntity : IfcEntity { }

    /// <summary>Valeur typée générique (IFCLABEL, IFCBOOLEAN, IFCREAL, IFCTHERMALTRANSMITTANCEMEASURE...).</summary>
    internal sealed class IfcSimpleValue : IIfcValue
    {
        public object? Value { get; }
        public IfcSimpleValue(object? value) { Value = value; }
        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>IFCPROPERTYSETDEFINITIONSET((#a,#b)) d'IFC4 : plusieurs Psets dans une même relation.</summary>
    internal sealed class IfcPropertySetDefinitionSet : IIfcPropertySetDefinitionSelect
    {
        public IEnumerable<IIfcPropertySetDefinition> PropertySetDefinitions { get; }
        public IfcPropertySetDefinitionSet(List<IIfcPropertySetDefinition> sets) { PropertySetDefinitions = sets; }
    }
}
