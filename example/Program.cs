// The host's part of an import, as Rhino does it: load the plug-in, open a document, import the
// file named on the command line; then a short listing of what the plug-in wrote.
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using RhinoIfcLoader;

// The program needs exactly one argument naming an existing file and exits with 2 otherwise. It
// exits with 1 when the import fails and 0 when it succeeds.
if (args.Length != 1 || !File.Exists(args[0]))
{
    Console.WriteLine("usage: dotnet run --project example -- <file.ifc>");
    return 2;
}

_ = new IfcImportPlugIn();   // Rhino creates the plug-in object when it loads the plug-in
var doc = RhinoDoc.CreateHeadless(null);
// The listing below runs even when the import fails; ok only picks the exit code.
bool ok = doc.Import(args[0]);

string Rgb(System.Drawing.Color c) => $"{c.R},{c.G},{c.B}";
// An unset box prints "none", for example the zoom box when nothing was written and no view was
// zoomed.
string Box(BoundingBox b) => b.IsValid
    ? $"({b.Min.X:0.#}, {b.Min.Y:0.#}, {b.Min.Z:0.#}) – ({b.Max.X:0.#}, {b.Max.Y:0.#}, {b.Max.Z:0.#})" : "none";

Console.WriteLine();
Console.WriteLine($"Document ({doc.ModelUnitSystem})");
Console.WriteLine("Layers:");
foreach (var l in doc.Layers)
    Console.WriteLine($"  {l.FullPath}  colour {Rgb(l.Color)}{(l.IsVisible ? "" : "  hidden")}");

Console.WriteLine("Objects:");
foreach (var o in doc.Objects)
{
    var a = o.Attributes;
    string kind = o.Geometry switch
    {
        Brep b => $"brep, {b.Faces.Count} faces, {(b.IsSolid ? "closed" : "open")}",
        Mesh m => $"mesh, {m.Faces.Count} faces",
        InstanceReferenceGeometry r => $"block instance of '{doc.InstanceDefinitions.First(d => d.Id == r.ParentIdefId).Name}'",
        var g => g.GetType().Name,
    };
    Console.WriteLine($"  {a.Name}: {kind}, layer {doc.Layers[a.LayerIndex].FullPath}");
    // The object colour is printed only when the object takes its colour from itself.
    Console.WriteLine($"    colour {a.ColorSource}{(a.ColorSource == Rhino.DocObjects.ObjectColorSource.ColorFromObject ? " " + Rgb(a.ObjectColor) : "")}, " +
                      $"material {a.MaterialSource}{(a.RenderMaterial != null ? " '" + a.RenderMaterial.Name + "'" : "")}");
    // A block instance prints the translation column of its transform instead of a box, so a move
    // by (5, 0, 2) prints "at (5, 0, 2)".
    if (o.Geometry is InstanceReferenceGeometry irg)
        Console.WriteLine($"    at ({irg.Xform.M03:0.#}, {irg.Xform.M13:0.#}, {irg.Xform.M23:0.#})");
    else
        Console.WriteLine($"    box {Box(o.Geometry.GetBoundingBox(true))}");
    var texts = a.GetUserStrings();
    // Sorting the keys ordinally keeps the output the same whatever order the strings were set in.
    foreach (var key in texts.AllKeys.OrderBy(k => k, StringComparer.Ordinal))
        Console.WriteLine($"    {key} = {texts[key]}");
}

Console.WriteLine("Block definitions:");
foreach (var d in doc.InstanceDefinitions)
{
    int uses = doc.Objects.Count(o => o.Geometry is InstanceReferenceGeometry r && r.ParentIdefId == d.Id);
    Console.WriteLine($"  {d.Name}: {d.GetObjects().Length} pieces, {uses} instances");
}

Console.WriteLine("Render materials:");
foreach (var rm in doc.RenderMaterials)
{
    // ToMaterial supplies the diffuse colour and transparency, which the render material does not
    // expose directly here.
    var m = rm.ToMaterial(Rhino.Render.RenderTexture.TextureGeneration.Allow);
    Console.WriteLine($"  {rm.Name}: diffuse {Rgb(m.DiffuseColor)}, transparency {m.Transparency:0.##}");
}

Console.WriteLine("Notes:");
// When Notes is null this prints one empty line; splitting on '\n' and trimming '\r' handles both
// line-ending styles.
foreach (var line in (doc.Notes ?? "").TrimEnd().Split('\n'))
    Console.WriteLine("  " + line.TrimEnd('\r'));
Console.WriteLine($"View zoomed to: {Box(doc.Views.ActiveView.ActiveViewport.ZoomedBox)}");
return ok ? 0 : 1;
