// Part of the replacement for the xBIM toolkit (not served here): the measure value types the plug-in names.
using Xbim.Ifc4.Interfaces;

namespace Xbim.Ifc4.MeasureResource;

public readonly struct IfcLabel
{
    public IfcLabel(string value) => Value = value;
    public string Value { get; }
    public override string ToString() => Value ?? "";
}

public readonly struct IfcPositiveInteger
{
    public IfcPositiveInteger(long value) => Value = value;
    public object Value { get; }
}

public readonly struct IfcBoolean
{
    public IfcBoolean(bool value) => Value = value;
    public object Value { get; }
    public static implicit operator bool(IfcBoolean b) => b.Value is true;
}

public readonly struct IfcParameterValue : IIfcTrimmingSelect
{
    public IfcParameterValue(double value) => Value = value;
    public object Value { get; }
    public static implicit operator double(IfcParameterValue v) => v.Value is double d ? d : 0;
}
