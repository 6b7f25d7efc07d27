// Part of the replacement for the xBIM toolkit (not served here): the Xbim.Common types (entity, type name, unit factors).
namespace Xbim.Common;

public interface IPersistEntity { int EntityLabel { get; } ExpressType ExpressType { get; } }

// One per entity name, in schema case ("IfcWallStandardCase").
public sealed class ExpressType
{
    internal ExpressType(string name) => ExpressName = name;
    public string ExpressName { get; }
}

public interface IModelFactors { double OneMetre { get; } double OneMilliMetre { get; } double AngleToRadiansConversionFactor { get; } }
