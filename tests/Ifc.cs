using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

// The plug-in, Rhino's command line and the stand-in's Esc hook are process-wide.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RhinoIfcLoader.Tests;

/// <summary>Writes small IFC models and imports them into a headless document, as Rhino does.</summary>
internal static class Ifc
{
    static Ifc() { _ = new IfcImportPlugIn(); }

    public const string Metre = "IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.)";
    public const string Radian = "IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.)";

    private static readonly Lazy<(RhinoDoc, string)> _sample = new(() => ImportFile("sample.ifc"));
    /// <summary>example/sample.ifc, imported once; tests only read it.</summary>
    public static (RhinoDoc Doc, string Output) Sample => _sample.Value;

    /// <summary>
    /// A model around <paramref name="data"/>: #4 is the world placement, #10 the storey "L1",
    /// #12 a 1000 cube extrusion, #13 a 1000 x 1000 rectangle profile centred on the origin.
    /// </summary>
    public static string Model(string data, string length = "IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.)",
        string angle = Radian, string schema = "IFC4") => $@"ISO-10303-21;
HEADER;FILE_DESCRIPTION((''),'2;1');FILE_NAME('t.ifc','',(''),(''),'','','');FILE_SCHEMA(('{schema}'));ENDSEC;
DATA;
#1=IFCCARTESIANPOINT((0.,0.,0.));#2=IFCDIRECTION((0.,0.,1.));#3=IFCAXIS2PLACEMENT3D(#1,$,$);#4=IFCLOCALPLACEMENT($,#3);
#5={length};#6={angle};#7=IFCUNITASSIGNMENT((#5,#6));
#8=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#3,$);
#9=IFCPROJECT('0P0000000000000000000A',$,'P',$,$,$,$,(#8),#7);
#10=IFCBUILDINGSTOREY('0P0000000000000000000B',$,'L1',$,$,#4,$,$,.ELEMENT.,0.);
#11=IFCRELAGGREGATES('0P0000000000000000000C',$,$,$,#9,(#10));
#12=IFCEXTRUDEDAREASOLID(#13,#3,#2,1000.);#13=IFCRECTANGLEPROFILEDEF(.AREA.,$,$,1000.,1000.);
{data}
ENDSEC;
END-ISO-10303-21;
";

    /// <summary>A product of class <paramref name="cls"/> in storey L1 whose body holds <paramref name="items"/>; uses #n..#n+3.</summary>
    public static string Product(int n, string cls, string name, string items, string placement = "#4")
        => $"#{n}=IFCSHAPEREPRESENTATION(#8,'Body','X',({items}));#{n + 1}=IFCPRODUCTDEFINITIONSHAPE($,$,(#{n}));" +
           $"#{n + 2}={cls}('1P{n:D20}',$,'{name}',$,$,{placement},#{n + 1},$,$);" +
           $"#{n + 3}=IFCRELCONTAINEDINSPATIALSTRUCTURE('2P{n:D20}',$,$,$,(#{n + 2}),#10);";

    /// <summary>Imports IFC text; gives the document and what the plug-in wrote to the command line.</summary>
    public static (RhinoDoc Doc, string Output) Import(string ifcText)
    {
        var path = Path.Combine(Path.GetTempPath(), $"rhinoifc-{Guid.NewGuid():N}.ifc");
        File.WriteAllText(path, ifcText);
        try { return ImportFile(path); }
        finally { File.Delete(path); }
    }

    public static (RhinoDoc Doc, string Output) ImportFile(string path)
    {
        var doc = RhinoDoc.CreateHeadless(null);
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { doc.Import(path); }
        finally { Console.SetOut(old); }
        return (doc, sw.ToString());
    }

    public static RhinoObject Named(this RhinoDoc doc, string name)
        => doc.Objects.Single(o => o.Attributes.Name == name);

    public static BoundingBox Box(this RhinoObject o) => o.Geometry.GetBoundingBox(true);

    public static void Near(double expected, double actual, double tol = 1e-6)
        => Xunit.Assert.True(Math.Abs(expected - actual) <= tol, $"expected {expected}, got {actual}");

    public static void SameBox(BoundingBox expected, BoundingBox actual, double tol = 1e-6)
    {
        Near(expected.Min.X, actual.Min.X, tol); Near(expected.Min.Y, actual.Min.Y, tol); Near(expected.Min.Z, actual.Min.Z, tol);
        Near(expected.Max.X, actual.Max.X, tol); Near(expected.Max.Y, actual.Max.Y, tol); Near(expected.Max.Z, actual.Max.Z, tol);
    }

    public static BoundingBox B(double x0, double y0, double z0, double x1, double y1, double z1)
        => new BoundingBox(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1));
}
