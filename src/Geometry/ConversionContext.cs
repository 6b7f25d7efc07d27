using System.Collections.Generic;
using Xbim.Common;

namespace RhinoIfcLoader.Geometry;

/// <summary>
/// State shared by every conversion of one import: tolerances in model units, the angle unit,
/// the skip tally for the report, explicit item styles and the mapped-source caches.
/// </summary>
internal sealed class ConversionContext
{
    private readonly IReadOnlyDictionary<int, StyleInfo> _styleOfItem;

    // Both are fixed lengths in millimetres scaled into model units, so a mm and a m model get the
    // same physical tolerance; joins, repairs and planarity tests use the looser one.
    public double Tol { get; }
    public double JoinTol { get; }
    public double AngleToRadians { get; }

    /// <summary>Reason → count, handed to ImportSummary's report and notes.</summary>
    public Dictionary<string, int> Skips { get; } = new Dictionary<string, int>();
    public Dictionary<int, ProductGeometry> MappedSourceCache { get; } = new Dictionary<int, ProductGeometry>();
    public Dictionary<int, string> MapNames { get; } = new Dictionary<int, string>();

    public ConversionContext(ModelReader reader)
    {
        Tol = 0.01 * reader.UnitsPerMilliMetre;
        JoinTol = 0.1 * reader.UnitsPerMilliMetre;
        AngleToRadians = reader.AngleToRadians;
        _styleOfItem = reader.StyleOfItem;
    }

    public void Skip(string why)
    {
        Skips.TryGetValue(why, out var n);
        Skips[why] = n + 1;
    }

    /// <summary>The entity's own styled-item style; null when it has none.</summary>
    public StyleInfo StyleOf(IPersistEntity entity)
        => _styleOfItem.TryGetValue(entity.EntityLabel, out var s) ? s : null;
}
