// Part of the replacement for the xBIM toolkit (not served here): the entity classes behind the IIfc*
// interfaces, reading their STEP attributes by position, and the table of entity names.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xbim.Common;
using Xbim.Common.Step21;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;
using Ids = System.Collections.Generic.IReadOnlyList<Xbim.Ifc4.MeasureResource.IfcPositiveInteger>;

namespace Xbim.Ifc4;

class Entity : IPersistEntity
{
    internal int Label;
    internal ExpressType Exp;
    internal List<object> A;
    public int EntityLabel => Label;
    public ExpressType ExpressType => Exp;

    // Attribute i; null when $, * or past the end (IFC2X3 records may be shorter).
    internal object V(int i) => i < A.Count ? A[i] : null;
    internal T E<T>(int i) where T : class => V(i) as T;
    internal double N(int i) => Num(V(i)) ?? 0;
    internal double? D(int i) => Num(V(i));
    internal IfcLabel? Lbl(int i) => V(i) is string s ? new IfcLabel(s) : null;
    internal IfcBoolean B(int i) => new(V(i) is true);
    internal T En<T>(int i) where T : struct, Enum => Enum.TryParse(V(i) as string, out T e) ? e : default;
    internal static double? Num(object o) => o switch { double d => d, long l => l, Typed t => Num(t.Value), _ => null };

    // A list attribute is converted on first use and kept in place of the raw list; $ gives an empty one.
    internal R C<R>(int i, Func<List<object>, R> f) where R : class
    {
        var v = V(i);
        if (v is R r) return r;
        r = f(v as List<object> ?? new());
        if (i < A.Count) A[i] = r;
        return r;
    }
    internal IReadOnlyList<T> L<T>(int i) => C(i, l => l.OfType<T>().ToList());
    internal IReadOnlyList<double> Ds(int i) => C(i, Dl);
    internal Ids Is(int i) => C(i, Il);
    internal IReadOnlyList<IReadOnlyList<double>> Dss(int i) => C(i, l => l.OfType<List<object>>().Select(x => (IReadOnlyList<double>)Dl(x)).ToList());
    internal IReadOnlyList<Ids> Iss(int i) => C(i, l => l.OfType<List<object>>().Select(x => (Ids)Il(x)).ToList());
    static List<double> Dl(List<object> l) => l.Select(o => Num(o) ?? 0).ToList();
    internal static List<IfcPositiveInteger> Il(object l) => (l as List<object> ?? new()).OfType<long>().Select(v => new IfcPositiveInteger(v)).ToList();

    // "Class:Name Name…|…", schema-case names without "Ifc"; a group without "Class:" is read by the
    // class of its first name. Names not listed are plain entities, or type objects when they end in TYPE.
    const string Kinds =
        "Element:Wall WallStandardCase WallElementedCase Slab SlabStandardCase SlabElementedCase Roof Column ColumnStandardCase Beam " +
        "BeamStandardCase Member MemberStandardCase Plate PlateStandardCase Door DoorStandardCase Window WindowStandardCase Stair StairFlight " +
        "Ramp RampFlight Railing Covering CurtainWall Footing Pile Chimney ShadingDevice BuildingElementProxy BuildingElementPart " +
        "DiscreteAccessory Fastener MechanicalFastener ReinforcingBar ReinforcingMesh Tendon TendonAnchor VibrationIsolator ElementAssembly " +
        "FurnishingElement Furniture SystemFurnitureElement GeographicElement TransportElement CivilElement VirtualElement ElectricalElement " +
        "EquipmentElement ProjectionElement SurfaceFeature EdgeFeature ChamferEdgeFeature RoundedEdgeFeature DistributionElement " +
        "DistributionControlElement DistributionFlowElement DistributionChamberElement EnergyConversionDevice FlowController FlowFitting " +
        "FlowMovingDevice FlowSegment FlowStorageDevice FlowTerminal FlowTreatmentDevice Actuator Alarm Controller FlowInstrument " +
        "ProtectiveDeviceTrippingUnit Sensor UnitaryControlElement AirToAirHeatRecovery Boiler Burner Chiller Coil Condenser CooledBeam " +
        "CoolingTower ElectricGenerator ElectricMotor Engine EvaporativeCooler Evaporator HeatExchanger Humidifier MotorConnection " +
        "SolarDevice Transformer TubeBundle UnitaryEquipment AirTerminalBox Damper ElectricDistributionBoard ElectricDistributionPoint " +
        "ElectricTimeControl FlowMeter ProtectiveDevice SwitchingDevice Valve CableCarrierFitting CableFitting DuctFitting JunctionBox " +
        "PipeFitting Compressor Fan Pump CableCarrierSegment CableSegment DuctSegment PipeSegment ElectricFlowStorageDevice Tank AirTerminal " +
        "AudioVisualAppliance CommunicationsAppliance ElectricAppliance FireSuppressionTerminal Lamp LightFixture MedicalDevice Outlet " +
        "SanitaryTerminal SpaceHeater StackTerminal WasteTerminal DuctSilencer Filter Interceptor|Opening:OpeningElement OpeningStandardCase " +
        "VoidingFeature|Spatial:Site Building|Storey:BuildingStorey|Space|SpatialEl:ExternalSpatialElement SpatialZone|Product:Annotation " +
        "Grid Proxy DistributionPort|TypeObj:TypeObject TypeProduct DoorStyle WindowStyle|Project|Pset:PropertySet|" +
        "SingleValue:PropertySingleValue|RelContained:RelContainedInSpatialStructure|RelVoids:RelVoidsElement|RelAggregates|" +
        "RelType:RelDefinesByType|RelProps:RelDefinesByProperties|RelMaterial:RelAssociatesMaterial|Material|MatList:MaterialList|" +
        "LayerSetUsage:MaterialLayerSetUsage|LayerSet:MaterialLayerSet|Layer:MaterialLayer MaterialLayerWithOffsets|" +
        "ProfileSetUsage:MaterialProfileSetUsage MaterialProfileSetUsageTapering|ProfileSet:MaterialProfileSet|MatProfile:MaterialProfile " +
        "MaterialProfileWithOffsets|ConstituentSet:MaterialConstituentSet|Constituent:MaterialConstituent|" +
        "MatDefRep:MaterialDefinitionRepresentation|ProdRep:ProductDefinitionShape|ShapeRep:ShapeRepresentation StyledRepresentation|" +
        "StyledItem|StyleAssignment:PresentationStyleAssignment|SurfStyle:SurfaceStyle|Shading:SurfaceStyleShading SurfaceStyleRendering|" +
        "Rgb:ColourRgb|ColourMap:IndexedColourMap|RgbList:ColourRgbList|MappedItem|RepMap:RepresentationMap|LocalPl:LocalPlacement|" +
        "Ax3:Axis2Placement3D|Ax2:Axis2Placement2D|Point:CartesianPoint|Direction|Vec:Vector|Cto3:CartesianTransformationOperator3D|" +
        "Cto3Nu:CartesianTransformationOperator3DnonUniform|Rect:RectangleProfileDef|RectHollow:RectangleHollowProfileDef|" +
        "RoundedRect:RoundedRectangleProfileDef|CircleProfile:CircleProfileDef|CircleHollow:CircleHollowProfileDef|IShape:IShapeProfileDef|" +
        "LShape:LShapeProfileDef|UShape:UShapeProfileDef|TShape:TShapeProfileDef|ZShape:ZShapeProfileDef|CShape:CShapeProfileDef|" +
        "ArbClosed:ArbitraryClosedProfileDef|ArbVoids:ArbitraryProfileDefWithVoids|Extruded:ExtrudedAreaSolid ExtrudedAreaSolidTapered|" +
        "FBrep:FacetedBrep FacetedBrepWithVoids|BoolResult:BooleanResult BooleanClippingResult|HalfSpace:HalfSpaceSolid BoxedHalfSpace|" +
        "PolyHalfSpace:PolygonalBoundedHalfSpace|PlaneSurf:Plane|CbPlane:CurveBoundedPlane|Fbsm:FaceBasedSurfaceModel|" +
        "Sbsm:ShellBasedSurfaceModel|Shell:ClosedShell OpenShell ConnectedFaceSet|Face FaceSurface AdvancedFace|FBound:FaceBound|" +
        "OuterBound:FaceOuterBound|PolyLoop|TriSet:TriangulatedFaceSet|PolySet:PolygonalFaceSet|IdxFace:IndexedPolygonalFace|" +
        "IdxFaceV:IndexedPolygonalFaceWithVoids|PtList2:CartesianPointList2D|PtList3:CartesianPointList3D|Polyline|" +
        "IdxPolyCurve:IndexedPolyCurve|CompCurve:CompositeCurve CompositeCurveOnSurface OuterBoundaryCurve 2DCompositeCurve|" +
        "CompSegment:CompositeCurveSegment ReparametrisedCompositeCurveSegment|Trimmed:TrimmedCurve|CircleCurve:Circle|Line|" +
        // units, read by IfcStore by name
        "Plain:SIUnit ConversionBasedUnit ConversionBasedUnitWithOffset";

    // More words for casing the names of what can reach a geometry, profile or placement slot.
    const string MoreWords = "Swept Disk Revolved Fixed Reference Csg Block Sphere Rectangular Pyramid Right Circular Cone Cylinder " +
        "Geometric Bounding Sectioned Spine Text Literal Extent Fill Ellipse Spline Knots Rational Bezier Pcurve Intersection Seam " +
        "Cylindrical Spherical Toroidal Linear Extrusion Revolution Trapezium Asymmetric Center Derived Mirrored Crane Rail Quantity Context " +
        "Owner History";

    static readonly Dictionary<string, (string Name, Type Cls)> Known = new();
    static readonly Dictionary<string, string> Words = new();
    static readonly ConcurrentDictionary<string, ExpressType> Types = new();   // stores may open in parallel

    static Entity()
    {
        foreach (var g in Kinds.Split('|'))
        {
            var names = g[(g.IndexOf(':') + 1)..].Split(' ');
            var cls = Type.GetType("Xbim.Ifc4." + (g.Contains(':') ? g[..g.IndexOf(':')] : names[0]), true);
            foreach (var n in names)
            {
                Known["IFC" + n.ToUpperInvariant()] = ("Ifc" + n, cls);
                foreach (Match m in Regex.Matches(n, "[A-Z]+(?![a-z])|[A-Z]?[a-z]+")) if (m.Length > 2) Words[m.Value.ToUpperInvariant()] = m.Value;
            }
        }
        foreach (var w in MoreWords.Split(' ')) Words[w.ToUpperInvariant()] = w;
    }

    internal static Entity Create(int label, string up, List<object> args)
    {
        var known = Known.TryGetValue(up, out var k);
        // A name outside the table becomes Plain, or TypeObj when it ends in TYPE, unlike xBIM,
        // which builds each name's own schema class. A Plain therefore passes a type test for
        // every slot interface it declares, whatever the entity really is.
        var e = known ? (Entity)Activator.CreateInstance(k.Cls) : up.EndsWith("TYPE") ? new TypeObj() : new Plain();
        e.Label = label;
        e.A = args;
        e.Exp = Types.GetOrAdd(up, u => new ExpressType(known ? k.Name : Case(u)));
        return e;
    }

    // A name not in the table is cased by splitting it into the fewest words of the table's names
    // (IFCWALLTYPE → IfcWallType); letters no word covers keep a capital where a word would start.
    static string Case(string up)
    {
        // Names outside the table get their ExpressName from this word split. A run of letters
        // that no table word covers comes out as one capital followed by lower case, so the result
        // can differ from the exact schema name xBIM takes from its classes.
        var s = up.StartsWith("IFC") ? up[3..] : up;
        var cost = new int[s.Length + 1];
        var from = new int[s.Length + 1];
        for (int j = 1; j <= s.Length; j++)
        {
            cost[j] = cost[j - 1] + 100;
            from[j] = j - 1;
            for (int i = Math.Max(0, j - 40); i < j - 2; i++)
                if (cost[i] + 1 < cost[j] && Words.ContainsKey(s[i..j])) { cost[j] = cost[i] + 1; from[j] = i; }
        }
        var parts = new List<string>();
        for (int j = s.Length; j > 0; j = from[j]) parts.Add(s[from[j]..j]);
        var sb = new StringBuilder("Ifc");
        bool cap = true;
        for (int i = parts.Count - 1; i >= 0; i--)
        {
            var w = parts[i];
            if (w.Length > 1) { sb.Append(Words[w]); cap = true; }
            else { sb.Append(cap ? w : w.ToLowerInvariant()); cap = char.IsDigit(w[0]); }
        }
        return sb.ToString();
    }
}

// Names it doesn't read: only the slot interfaces no caller asks anything of.
class Plain : Entity, IIfcBoundedCurve, IIfcProfileDef, IIfcSurface, IIfcObjectPlacement, IIfcCartesianTransformationOperator, IIfcBooleanOperand { }

// Kernel: every product shares the IfcProduct layout; the subclasses only add interfaces.
class Root : Entity, IIfcRoot { public string GlobalId => V(0) as string; public IfcLabel? Name => Lbl(2); }
/// <summary>
/// Annotation, Grid, Proxy and DistributionPort are read with this class, so none of them carries
/// its own xBIM interface such as IIfcGrid.
/// </summary>
class Product : Root, IIfcProduct
{
    public IIfcObjectPlacement ObjectPlacement => E<IIfcObjectPlacement>(5);
    public IIfcProductRepresentation Representation => E<IIfcProductRepresentation>(6);
}
/// <summary>
/// Every name grouped under Element in the table, from walls to pipe segments, becomes this class.
/// It carries IIfcElement but not the specific interface (IIfcWall and the like) of xBIM's classes,
/// so such entities differ here only by ExpressType.
/// </summary>
class Element : Product, IIfcElement { }
class Opening : Element, IIfcFeatureElementSubtraction { }
class SpatialEl : Product, IIfcSpatialElement { public IfcLabel? LongName => Lbl(7); }
/// <summary>
/// Site and Building are read with this class, without the IIfcSite or IIfcBuilding interfaces that
/// xBIM's classes carry.
/// </summary>
class Spatial : SpatialEl, IIfcSpatialStructureElement { }
class Space : Spatial, IIfcSpace { }
class Storey : Spatial, IIfcBuildingStorey { }
class Project : Root, IIfcProject { }
class TypeObj : Root, IIfcTypeObject { public IEnumerable<IIfcPropertySetDefinition> HasPropertySets => L<IIfcPropertySetDefinition>(5); }
class Pset : Root, IIfcPropertySet { public IEnumerable<IIfcProperty> HasProperties => L<IIfcProperty>(4); }
class SingleValue : Entity, IIfcPropertySingleValue
{
    public string Name => V(0) as string;
    public IIfcValue NominalValue => V(2) as IIfcValue;
}
// IFC4's IFCPROPERTYSETDEFINITIONSET((#a,#b)): the sets, enumerable.
class PsetSet : List<IIfcPropertySetDefinition>, IIfcPropertySetDefinitionSelect
{
    internal PsetSet(object v) { if (v is List<object> l) AddRange(l.OfType<IIfcPropertySetDefinition>()); }
}

// Relationships
class RelContained : Root, IIfcRelContainedInSpatialStructure
{
    public IEnumerable<IIfcProduct> RelatedElements => L<IIfcProduct>(4);
    public IIfcSpatialElement RelatingStructure => E<IIfcSpatialElement>(5);
}
class RelVoids : Root, IIfcRelVoidsElement
{
    public IIfcElement RelatingBuildingElement => E<IIfcElement>(4);
    public IIfcFeatureElementSubtraction RelatedOpeningElement => E<IIfcFeatureElementSubtraction>(5);
}
class RelAggregates : Root, IIfcRelAggregates
{
    public IIfcObjectDefinition RelatingObject => E<IIfcObjectDefinition>(4);
    public IEnumerable<IIfcObjectDefinition> RelatedObjects => L<IIfcObjectDefinition>(5);
}
class RelType : Root, IIfcRelDefinesByType
{
    public IEnumerable<IIfcObject> RelatedObjects => L<IIfcObject>(4);
    public IIfcTypeObject RelatingType => E<IIfcTypeObject>(5);
}
class RelProps : Root, IIfcRelDefinesByProperties
{
    public IEnumerable<IIfcObjectDefinition> RelatedObjects => L<IIfcObjectDefinition>(4);
    public IIfcPropertySetDefinitionSelect RelatingPropertyDefinition => E<IIfcPropertySetDefinitionSelect>(5) ?? new PsetSet((V(5) as Typed)?.Value);
}
class RelMaterial : Root, IIfcRelAssociatesMaterial
{
    public IEnumerable<IIfcDefinitionSelect> RelatedObjects => L<IIfcDefinitionSelect>(4);
    public IIfcMaterialSelect RelatingMaterial => E<IIfcMaterialSelect>(5);
}

// Materials
class Material : Entity, IIfcMaterial { public IfcLabel Name => new(V(0) as string); }
class MatList : Entity, IIfcMaterialList { public IEnumerable<IIfcMaterial> Materials => L<IIfcMaterial>(0); }
class LayerSetUsage : Entity, IIfcMaterialLayerSetUsage { public IIfcMaterialLayerSet ForLayerSet => E<IIfcMaterialLayerSet>(0); }
class LayerSet : Entity, IIfcMaterialLayerSet { public IEnumerable<IIfcMaterialLayer> MaterialLayers => L<IIfcMaterialLayer>(0); }
class Layer : Entity, IIfcMaterialLayer { public IIfcMaterial Material => E<IIfcMaterial>(0); }
class ProfileSetUsage : Entity, IIfcMaterialProfileSetUsage { public IIfcMaterialProfileSet ForProfileSet => E<IIfcMaterialProfileSet>(0); }
class ProfileSet : Entity, IIfcMaterialProfileSet { public IEnumerable<IIfcMaterialProfile> MaterialProfiles => L<IIfcMaterialProfile>(2); }
class MatProfile : Entity, IIfcMaterialProfile { public IIfcMaterial Material => E<IIfcMaterial>(2); }
class ConstituentSet : Entity, IIfcMaterialConstituentSet
{
    public IEnumerable<IIfcMaterialConstituent> MaterialConstituents => L<IIfcMaterialConstituent>(2);
}
class Constituent : Entity, IIfcMaterialConstituent { public IIfcMaterial Material => E<IIfcMaterial>(2); }

// Representations and presentation
class ProdRep : Entity, IIfcProductRepresentation { public IEnumerable<IIfcRepresentation> Representations => L<IIfcRepresentation>(2); }
class MatDefRep : ProdRep, IIfcMaterialDefinitionRepresentation { public IIfcMaterial RepresentedMaterial => E<IIfcMaterial>(3); }
/// <summary>
/// StyledRepresentation is read with this class, so it lacks xBIM's IIfcStyledRepresentation.
/// </summary>
class ShapeRep : Entity, IIfcRepresentation
{
    public IfcLabel? RepresentationIdentifier => Lbl(1);
    public IEnumerable<IIfcRepresentationItem> Items => L<IIfcRepresentationItem>(3);
}
class MappedItem : Entity, IIfcMappedItem
{
    public IIfcRepresentationMap MappingSource => E<IIfcRepresentationMap>(0);
    public IIfcCartesianTransformationOperator MappingTarget => E<IIfcCartesianTransformationOperator>(1);
}
class RepMap : Entity, IIfcRepresentationMap
{
    public IIfcAxis2Placement MappingOrigin => E<IIfcAxis2Placement>(0);
    public IIfcRepresentation MappedRepresentation => E<IIfcRepresentation>(1);
}
class StyledItem : Entity, IIfcStyledItem
{
    public IIfcRepresentationItem Item => E<IIfcRepresentationItem>(0);
    public IEnumerable<IIfcStyleAssignmentSelect> Styles => L<IIfcStyleAssignmentSelect>(1);
}
class StyleAssignment : Entity, IIfcPresentationStyleAssignment
{
    public IEnumerable<IIfcPresentationStyle> Styles => L<IIfcPresentationStyle>(0);
}
class SurfStyle : Entity, IIfcSurfaceStyle
{
    public IfcLabel? Name => Lbl(0);
    public IEnumerable<IPersistEntity> Styles => L<IPersistEntity>(2);
}
// IFC2X3's IfcSurfaceStyleShading has no Transparency: index 1 is past its end.
class Shading : Entity, IIfcSurfaceStyleShading
{
    /// <summary>
    /// SurfaceStyleRendering is read with this class too, so its rendering attributes such as
    /// DiffuseColour are not offered, unlike xBIM's IIfcSurfaceStyleRendering.
    /// </summary>
    public IIfcColourRgb SurfaceColour => E<IIfcColourRgb>(0);
    public double? Transparency => D(1);
}
class Rgb : Entity, IIfcColourRgb { public double Red => N(1); public double Green => N(2); public double Blue => N(3); }
class ColourMap : Entity, IIfcIndexedColourMap
{
    public IIfcColourRgbList Colours => E<IIfcColourRgbList>(2);
    public Ids ColourIndex => Is(3);
}
class RgbList : Entity, IIfcColourRgbList { public IReadOnlyList<IReadOnlyList<double>> ColourList => Dss(0); }

// Placements and points
class LocalPl : Entity, IIfcLocalPlacement
{
    public IIfcObjectPlacement PlacementRelTo => E<IIfcObjectPlacement>(0);
    public IIfcAxis2Placement RelativePlacement => E<IIfcAxis2Placement>(1);
}
class Pl : Entity, IIfcPlacement { public IIfcCartesianPoint Location => E<IIfcCartesianPoint>(0); }
class Ax3 : Pl, IIfcAxis2Placement3D
{
    public IIfcDirection Axis => E<IIfcDirection>(1);
    public IIfcDirection RefDirection => E<IIfcDirection>(2);
}
class Ax2 : Pl, IIfcAxis2Placement2D { public IIfcDirection RefDirection => E<IIfcDirection>(1); }
class Point : Entity, IIfcCartesianPoint { public IReadOnlyList<double> Coordinates => Ds(0); }
class Direction : Entity, IIfcDirection { public IReadOnlyList<double> DirectionRatios => Ds(0); }
class Vec : Entity, IIfcVector { public IIfcDirection Orientation => E<IIfcDirection>(0); public double Magnitude => N(1); }
class Cto3 : Entity, IIfcCartesianTransformationOperator3D
{
    public IIfcDirection Axis1 => E<IIfcDirection>(0);
    public IIfcDirection Axis2 => E<IIfcDirection>(1);
    public IIfcCartesianPoint LocalOrigin => E<IIfcCartesianPoint>(2);
    public double? Scale => D(3);
    public IIfcDirection Axis3 => E<IIfcDirection>(4);
}
class Cto3Nu : Cto3, IIfcCartesianTransformationOperator3DnonUniform { public double? Scale2 => D(5); public double? Scale3 => D(6); }

// Profiles: 0 ProfileType, 1 ProfileName, 2 Position, then the dimensions.
class Param : Entity, IIfcParameterizedProfileDef { public IIfcAxis2Placement2D Position => E<IIfcAxis2Placement2D>(2); }
class Rect : Param, IIfcRectangleProfileDef { public double XDim => N(3); public double YDim => N(4); }
class RectHollow : Rect, IIfcRectangleHollowProfileDef { public double WallThickness => N(5); }
/// <summary>
/// RoundingRadius is not offered, unlike xBIM's IIfcRoundedRectangleProfileDef.
/// </summary>
class RoundedRect : Rect, IIfcRoundedRectangleProfileDef { }
class CircleProfile : Param, IIfcCircleProfileDef { public double Radius => N(3); }
class CircleHollow : CircleProfile, IIfcCircleHollowProfileDef { public double WallThickness => N(4); }
class IShape : Param, IIfcIShapeProfileDef
{
    public double OverallWidth => N(3);
    public double OverallDepth => N(4);
    public double WebThickness => N(5);
    public double FlangeThickness => N(6);
}
class LShape : Param, IIfcLShapeProfileDef { public double Depth => N(3); public double? Width => D(4); public double Thickness => N(5); }
class Flanged : Param
{
    public double Depth => N(3);
    public double FlangeWidth => N(4);
    public double WebThickness => N(5);
    public double FlangeThickness => N(6);
}
class UShape : Flanged, IIfcUShapeProfileDef { }
class TShape : Flanged, IIfcTShapeProfileDef { }
class ZShape : Flanged, IIfcZShapeProfileDef { }
class CShape : Param, IIfcCShapeProfileDef
{
    public double Depth => N(3);
    public double Width => N(4);
    public double WallThickness => N(5);
    public double Girth => N(6);
}
class ArbClosed : Entity, IIfcArbitraryClosedProfileDef { public IIfcCurve OuterCurve => E<IIfcCurve>(2); }
class ArbVoids : ArbClosed, IIfcArbitraryProfileDefWithVoids { public IEnumerable<IIfcCurve> InnerCurves => L<IIfcCurve>(3); }

// Solids, surfaces, topology
class Extruded : Entity, IIfcExtrudedAreaSolid
{
    /// <summary>
    /// ExtrudedAreaSolidTapered is read with this class, so its end profile is not offered and it
    /// lacks xBIM's IIfcExtrudedAreaSolidTapered interface.
    /// </summary>
    public IIfcProfileDef SweptArea => E<IIfcProfileDef>(0);
    public IIfcAxis2Placement3D Position => E<IIfcAxis2Placement3D>(1);
    public IIfcDirection ExtrudedDirection => E<IIfcDirection>(2);
    public double Depth => N(3);
}
/// <summary>
/// FacetedBrepWithVoids is read with this class, so its Voids are not offered, unlike xBIM's
/// IIfcFacetedBrepWithVoids.
/// </summary>
class FBrep : Entity, IIfcFacetedBrep { public IIfcConnectedFaceSet Outer => E<IIfcConnectedFaceSet>(0); }
class BoolResult : Entity, IIfcBooleanResult
{
    public IfcBooleanOperator Operator => En<IfcBooleanOperator>(0);
    public IIfcBooleanOperand FirstOperand => E<IIfcBooleanOperand>(1);
    public IIfcBooleanOperand SecondOperand => E<IIfcBooleanOperand>(2);
}
/// <summary>
/// BoxedHalfSpace is read with this class, so its Enclosure is not offered, unlike xBIM's
/// IIfcBoxedHalfSpace.
/// </summary>
class HalfSpace : Entity, IIfcHalfSpaceSolid { public IIfcSurface BaseSurface => E<IIfcSurface>(0); public IfcBoolean AgreementFlag => B(1); }
class PolyHalfSpace : HalfSpace, IIfcPolygonalBoundedHalfSpace
{
    public IIfcAxis2Placement3D Position => E<IIfcAxis2Placement3D>(2);
    public IIfcBoundedCurve PolygonalBoundary => E<IIfcBoundedCurve>(3);
}
class PlaneSurf : Entity, IIfcPlane { public IIfcAxis2Placement3D Position => E<IIfcAxis2Placement3D>(0); }
class CbPlane : Entity, IIfcCurveBoundedPlane
{
    public IIfcSurface BasisSurface => E<IIfcSurface>(0);
    public IIfcCurve OuterBoundary => E<IIfcCurve>(1);
    public IEnumerable<IIfcCurve> InnerBoundaries => L<IIfcCurve>(2);
}
class Fbsm : Entity, IIfcFaceBasedSurfaceModel { public IEnumerable<IIfcConnectedFaceSet> FbsmFaces => L<IIfcConnectedFaceSet>(0); }
class Sbsm : Entity, IIfcShellBasedSurfaceModel { public IEnumerable<IIfcConnectedFaceSet> SbsmBoundary => L<IIfcConnectedFaceSet>(0); }
/// <summary>
/// ClosedShell and OpenShell are read with this class, which lacks xBIM's IIfcClosedShell and
/// IIfcOpenShell interfaces.
/// </summary>
class Shell : Entity, IIfcConnectedFaceSet { public IReadOnlyList<IIfcFace> CfsFaces => L<IIfcFace>(0); }
/// <summary>
/// FaceSurface and AdvancedFace are read as plain faces, so their surface and SameSense attributes
/// are not offered, unlike xBIM.
/// </summary>
class Face : Entity, IIfcFace { public IReadOnlyList<IIfcFaceBound> Bounds => L<IIfcFaceBound>(0); }
class FBound : Entity, IIfcFaceBound { public IIfcLoop Bound => E<IIfcLoop>(0); }
class OuterBound : FBound, IIfcFaceOuterBound { }
class PolyLoop : Entity, IIfcPolyLoop { public IReadOnlyList<IIfcCartesianPoint> Polygon => L<IIfcCartesianPoint>(0); }

// Tessellation (IFC4 ADD2 layouts)
class FaceSet : Entity, IIfcTessellatedFaceSet
{
    /// <summary>
    /// HasColours lists only the maps added to this list, while xBIM finds this inverse attribute
    /// by searching the model.
    /// </summary>
    internal readonly List<IIfcIndexedColourMap> Maps = new();   // filled by IfcStore from each map's MappedTo
    public IIfcCartesianPointList3D Coordinates => E<IIfcCartesianPointList3D>(0);
    public IEnumerable<IIfcIndexedColourMap> HasColours => Maps;
}
class TriSet : FaceSet, IIfcTriangulatedFaceSet { public IReadOnlyList<Ids> CoordIndex => Iss(3); public Ids PnIndex => Is(4); }
class PolySet : FaceSet, IIfcPolygonalFaceSet
{
    public IEnumerable<IIfcIndexedPolygonalFace> Faces => L<IIfcIndexedPolygonalFace>(2);
    public Ids PnIndex => Is(3);
}
class IdxFace : Entity, IIfcIndexedPolygonalFace { public Ids CoordIndex => Is(0); }
class IdxFaceV : IdxFace, IIfcIndexedPolygonalFaceWithVoids { public IReadOnlyList<Ids> InnerCoordIndices => Iss(1); }
class PtList : Entity { public IReadOnlyList<IReadOnlyList<double>> CoordList => Dss(0); }
class PtList2 : PtList, IIfcCartesianPointList2D { }
class PtList3 : PtList, IIfcCartesianPointList3D { }

// Curves
class Polyline : Entity, IIfcPolyline { public IReadOnlyList<IIfcCartesianPoint> Points => L<IIfcCartesianPoint>(0); }
class IdxPolyCurve : Entity, IIfcIndexedPolyCurve
{
    public IIfcCartesianPointList Points => E<IIfcCartesianPointList>(0);
    public IEnumerable<IIfcSegmentIndexSelect> Segments => C(1, l => l.OfType<Typed>()
        .Select(t => t.Type == "IFCARCINDEX" ? (IIfcSegmentIndexSelect)new IfcArcIndex(Il(t.Value)) : new IfcLineIndex(Il(t.Value))).ToList());
}
/// <summary>
/// CompositeCurveOnSurface and OuterBoundaryCurve are read with this class, without xBIM's
/// IIfcCompositeCurveOnSurface and IIfcOuterBoundaryCurve interfaces.
/// </summary>
class CompCurve : Entity, IIfcCompositeCurve { public IEnumerable<IIfcCompositeCurveSegment> Segments => L<IIfcCompositeCurveSegment>(0); }
class CompSegment : Entity, IIfcCompositeCurveSegment
{
    public IfcBoolean SameSense => B(1);
    public IIfcCurve ParentCurve => E<IIfcCurve>(2);
}
class Trimmed : Entity, IIfcTrimmedCurve
{
    public IIfcCurve BasisCurve => E<IIfcCurve>(0);
    public IEnumerable<IIfcTrimmingSelect> Trim1 => Trim(1);
    public IEnumerable<IIfcTrimmingSelect> Trim2 => Trim(2);
    public IfcBoolean SenseAgreement => B(3);
    public IfcTrimmingPreference MasterRepresentation => En<IfcTrimmingPreference>(4);
    // a point entity, or IFCPARAMETERVALUE(x)
    List<IIfcTrimmingSelect> Trim(int i) => C(i, l => l
        .Select(o => o is Typed t ? new IfcParameterValue(Num(t.Value) ?? 0) : o as IIfcTrimmingSelect).Where(o => o != null).ToList());
}
class CircleCurve : Entity, IIfcCircle { public IIfcAxis2Placement Position => E<IIfcAxis2Placement>(0); public double Radius => N(1); }
class Line : Entity, IIfcLine { public IIfcCartesianPoint Pnt => E<IIfcCartesianPoint>(0); public IIfcVector Dir => E<IIfcVector>(1); }
