// Part of the replacement for the xBIM toolkit (not served here): IfcStore opens an .ifc file into
// its entities, links the references and reads the project's units.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xbim.Common;
using Xbim.Common.Step21;
using Xbim.Ifc4;

namespace Xbim.Ifc;

public sealed class IfcStore : IDisposable
{
    readonly List<IPersistEntity> all = new();
    public IEnumerable<IPersistEntity> Instances => all;
    public XbimSchemaVersion SchemaVersion { get; private init; }
    public IModelFactors ModelFactors { get; private init; }

    sealed record Factors(double OneMetre, double OneMilliMetre, double AngleToRadiansConversionFactor) : IModelFactors;

    public static IfcStore Open(string path)
    {
        var r = new StepReader(File.ReadAllText(path));
        var version = r.Schema?.ToUpperInvariant() switch
        {
            "IFC2X3" => XbimSchemaVersion.Ifc2X3,
            "IFC4" => XbimSchemaVersion.Ifc4,
            _ => throw new NotSupportedException($"Unsupported schema '{r.Schema}'"),
        };
        var byId = new Dictionary<int, Entity>();
        var es = r.Records.Select(x => byId[x.Id] = Entity.Create(x.Id, x.Name, x.Args)).ToList();
        object Link(object o)
        {
            if (o is Ref x) return byId.GetValueOrDefault(x.Id);
            if (o is List<object> l) for (int i = 0; i < l.Count; i++) l[i] = Link(l[i]);
            if (o is Typed t) t.Value = Link(t.Value);
            return o;
        }
        foreach (var e in es) Link(e.A);
        // HasColours is the inverse of IfcIndexedColourMap.MappedTo.
        foreach (var m in es.OfType<ColourMap>()) (m.V(0) as FaceSet)?.Maps.Add(m);

        // Units: metres and radians per model unit, metre and radian when not given.
        double len = 1, ang = 1;
        foreach (var u in es.OfType<Project>().FirstOrDefault()?.E<Entity>(8)?.L<Entity>(0) ?? [])
            if (u.V(1) is "LENGTHUNIT") len = Per(u);
            else if (u.V(1) is "PLANEANGLEUNIT") ang = Per(u);
        var store = new IfcStore { SchemaVersion = version, ModelFactors = new Factors(1 / len, 1 / len / 1000, ang) };
        store.all.AddRange(es);
        return store;
    }

    static readonly string[] Prefixes = "EXA PETA TERA GIGA MEGA KILO HECTO DECA DECI CENTI MILLI MICRO NANO PICO FEMTO ATTO".Split(' ');
    static readonly int[] Powers = { 18, 15, 12, 9, 6, 3, 2, 1, -1, -2, -3, -6, -9, -12, -15, -18 };

    // SI units per one unit u: IfcSIUnit by its prefix; a conversion-based unit (foot, inch, degree)
    // through its IfcMeasureWithUnit, whose own unit may be conversion-based again.
    static double Per(Entity u) => u.ExpressType.ExpressName switch
    {
        "IfcSIUnit" => Math.Pow(10, Array.IndexOf(Prefixes, u.V(2) as string) is var i and >= 0 ? Powers[i] : 0),
        "IfcConversionBasedUnit" or "IfcConversionBasedUnitWithOffset" when u.E<Entity>(3) is { } m
            => (Entity.Num(m.V(0)) ?? 1) * (m.E<Entity>(1) is { } b ? Per(b) : 1),
        _ => 1,
    };

    public void Dispose() => all.Clear();
}
