// Stand-in for Rhino (RhinoCommon), which can't run here: the headless document, the command line,
// unit systems. Nothing curved here.
using System;
using System.IO;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.Render;

namespace Rhino;

public enum UnitSystem
{
    None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6, Mils = 7,
    Inches = 8, Feet = 9, Miles = 10, CustomUnits = 11, Angstroms = 12, Nanometers = 13, Decimeters = 14, Dekameters = 15,
    Hectometers = 16, Megameters = 17, Gigameters = 18, Yards = 19, PrinterPoints = 20, PrinterPicas = 21,
    NauticalMiles = 22, AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, Unset = 255,
}

public static class RhinoMath
{
    internal const double UnsetValue = -1.23432101234321e+308;
    // metres per unit by UnitSystem value; None and custom units scale by 1
    static readonly double[] Metres = { 1, 1e-6, 1e-3, 1e-2, 1, 1e3, 2.54e-8, 2.54e-5, 0.0254, 0.3048, 1609.344, 1, 1e-10, 1e-9, 0.1, 10, 100,
        1e6, 1e9, 0.9144, 0.0254 / 72, 0.0254 / 6, 1852, 1.495978707e11, 9.4607304725808e15, 3.08567758149137e16 };
    static double M(UnitSystem u) => (int)u < Metres.Length ? Metres[(int)u] : 1;
    public static double UnitScale(UnitSystem from, UnitSystem to) => from == UnitSystem.None || to == UnitSystem.None ? 1 : M(from) / M(to);
}

public static class RhinoApp
{
    [ThreadStatic] static bool escTyped;
    public static event EventHandler EscapeKeyPressed;
    public static void WriteLine(string message) => Console.WriteLine(message);
    // raises EscapeKeyPressed when Esc was typed at an interactive console (or through TypeEscape)
    public static void Wait()
    {
        bool esc = escTyped;
        escTyped = false;
        while (!Console.IsInputRedirected && Console.KeyAvailable) esc |= Console.ReadKey(true).Key == ConsoleKey.Escape;
        if (esc) EscapeKeyPressed?.Invoke(null, EventArgs.Empty);
    }
    // test hook: as if Esc had been typed; the next Wait on this thread raises EscapeKeyPressed
    internal static void TypeEscape() => escTyped = true;
}

public sealed class RhinoDoc
{
    RhinoDoc()
    {
        Objects = new(this);
        Layers.Add(new Layer { Name = "Default" });
    }
    public static RhinoDoc CreateHeadless(string file3dmTemplatePath) => new();
    public LayerTable Layers { get; } = new();
    public GroupTable Groups { get; } = new();
    public ObjectTable Objects { get; }
    public InstanceDefinitionTable InstanceDefinitions { get; } = new();
    public RenderMaterialTable RenderMaterials { get; } = new();
    public ViewTable Views { get; } = new();
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public string Notes { get; set; } = "";

    // hands the file to the loaded import plug-in whose file type has its extension, as Rhino does
    public bool Import(string filePath)
    {
        var ext = Path.GetExtension(filePath).TrimStart('.');
        foreach (var p in PlugIn.Loaded.Values.OfType<FileImportPlugIn>())
        {
            var options = new FileReadOptions();
            int i = p.Types(options)?.Ext.FindIndex(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase)) ?? -1;
            if (i >= 0) return p.Read(filePath, i, this, options);
        }
        return false;
    }
}
