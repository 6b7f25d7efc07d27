// Part of the replacement for the xBIM toolkit (not served here): the segment index values of IfcIndexedPolyCurve.
using System.Collections.Generic;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.GeometryResource;

public readonly struct IfcLineIndex : IIfcSegmentIndexSelect
{
    public IfcLineIndex(List<IfcPositiveInteger> value) => Value = value;
    public object Value { get; }
}

public readonly struct IfcArcIndex : IIfcSegmentIndexSelect
{
    public IfcArcIndex(List<IfcPositiveInteger> value) => Value = value;
    public object Value { get; }
}
