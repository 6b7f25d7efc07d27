// Part of the replacement for the xBIM toolkit (not served here): the IIfc* interfaces, each with only the members the plug-in calls, and their enums.
using System.Collections.Generic;
using Xbim.Common;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.Interfaces;

public enum IfcBooleanOperator { UNION, INTERSECTION, DIFFERENCE }
public enum IfcTrimmingPreference { CARTESIAN, PARAMETER, UNSPECIFIED }

// Selects: markers only.
public interface IIfcDefinitionSelect : IPersistEntity { }
public interface IIfcPropertySetDefinitionSelect { }
public interface IIfcMaterialSelect { }
public interface IIfcStyleAssignmentSelect { }
public interface IIfcAxis2Placement { }
public interface IIfcBooleanOperand { }
public interface IIfcSegmentIndexSelect { }
public interface IIfcTrimmingSelect { }

// Kernel, products, types, properties
public interface IIfcRoot : IPersistEntity { string GlobalId { get; } IfcLabel? Name { get; } }
public interface IIfcObjectDefinition : IIfcRoot, IIfcDefinitionSelect { }
public interface IIfcObject : IIfcObjectDefinition { }
/// <summary>
/// xBIM's IIfcProject derives from IIfcContext, which carries members such as UnitsInContext; this
/// stub places it directly under IIfcObjectDefinition and gives it no members of its own.
/// </summary>
public interface IIfcProject : IIfcObjectDefinition { }
public interface IIfcProduct : IIfcObject { IIfcObjectPlacement ObjectPlacement { get; } IIfcProductRepresentation Representation { get; } }
public interface IIfcElement : IIfcProduct { }
public interface IIfcFeatureElement : IIfcElement { }
public interface IIfcFeatureElementSubtraction : IIfcFeatureElement { }
public interface IIfcSpatialElement : IIfcProduct { IfcLabel? LongName { get; } }
public interface IIfcSpatialStructureElement : IIfcSpatialElement { }
public interface IIfcSpace : IIfcSpatialStructureElement { }
public interface IIfcBuildingStorey : IIfcSpatialStructureElement { }
public interface IIfcTypeObject : IIfcObjectDefinition { IEnumerable<IIfcPropertySetDefinition> HasPropertySets { get; } }
public interface IIfcPropertySetDefinition : IIfcRoot, IIfcDefinitionSelect, IIfcPropertySetDefinitionSelect { }
public interface IIfcPropertySet : IIfcPropertySetDefinition { IEnumerable<IIfcProperty> HasProperties { get; } }
/// <summary>
/// Name is a plain string in this stub, whereas xBIM types a property's Name as the IfcIdentifier
/// measure struct.
/// </summary>
public interface IIfcProperty : IPersistEntity { string Name { get; } }
public interface IIfcPropertySingleValue : IIfcProperty { IIfcValue NominalValue { get; } }
/// <summary>
/// This stub's IIfcValue has only the untyped Value; in xBIM, IIfcValue is a select that the IFC
/// measure value structs implement.
/// </summary>
public interface IIfcValue { object Value { get; } }

// Relationships
public interface IIfcRelationship : IIfcRoot { }
public interface IIfcRelContainedInSpatialStructure : IIfcRelationship { IEnumerable<IIfcProduct> RelatedElements { get; } IIfcSpatialElement RelatingStructure { get; } }
public interface IIfcRelVoidsElement : IIfcRelationship { IIfcElement RelatingBuildingElement { get; } IIfcFeatureElementSubtraction RelatedOpeningElement { get; } }
public interface IIfcRelAggregates : IIfcRelationship { IIfcObjectDefinition RelatingObject { get; } IEnumerable<IIfcObjectDefinition> RelatedObjects { get; } }
public interface IIfcRelDefinesByType : IIfcRelationship { IEnumerable<IIfcObject> RelatedObjects { get; } IIfcTypeObject RelatingType { get; } }
public interface IIfcRelDefinesByProperties : IIfcRelationship { IEnumerable<IIfcObjectDefinition> RelatedObjects { get; } IIfcPropertySetDefinitionSelect RelatingPropertyDefinition { get; } }
public interface IIfcRelAssociatesMaterial : IIfcRelationship { IEnumerable<IIfcDefinitionSelect> RelatedObjects { get; } IIfcMaterialSelect RelatingMaterial { get; } }

// Materials
public interface IIfcMaterialDefinition : IPersistEntity, IIfcMaterialSelect { }
public interface IIfcMaterialUsageDefinition : IPersistEntity, IIfcMaterialSelect { }
public interface IIfcMaterial : IIfcMaterialDefinition { IfcLabel Name { get; } }
public interface IIfcMaterialList : IPersistEntity, IIfcMaterialSelect { IEnumerable<IIfcMaterial> Materials { get; } }
public interface IIfcMaterialLayerSetUsage : IIfcMaterialUsageDefinition { IIfcMaterialLayerSet ForLayerSet { get; } }
public interface IIfcMaterialLayerSet : IIfcMaterialDefinition { IEnumerable<IIfcMaterialLayer> MaterialLayers { get; } }
public interface IIfcMaterialLayer : IIfcMaterialDefinition { IIfcMaterial Material { get; } }
public interface IIfcMaterialProfileSetUsage : IIfcMaterialUsageDefinition { IIfcMaterialProfileSet ForProfileSet { get; } }
public interface IIfcMaterialProfileSet : IIfcMaterialDefinition { IEnumerable<IIfcMaterialProfile> MaterialProfiles { get; } }
public interface IIfcMaterialProfile : IIfcMaterialDefinition { IIfcMaterial Material { get; } }
public interface IIfcMaterialConstituentSet : IIfcMaterialDefinition { IEnumerable<IIfcMaterialConstituent> MaterialConstituents { get; } }
public interface IIfcMaterialConstituent : IIfcMaterialDefinition { IIfcMaterial Material { get; } }

// Representations and presentation
public interface IIfcProductRepresentation : IPersistEntity { IEnumerable<IIfcRepresentation> Representations { get; } }
public interface IIfcMaterialDefinitionRepresentation : IIfcProductRepresentation { IIfcMaterial RepresentedMaterial { get; } }
public interface IIfcRepresentation : IPersistEntity { IfcLabel? RepresentationIdentifier { get; } IEnumerable<IIfcRepresentationItem> Items { get; } }
public interface IIfcRepresentationItem : IPersistEntity { }
public interface IIfcGeometricRepresentationItem : IIfcRepresentationItem { }
public interface IIfcMappedItem : IIfcRepresentationItem { IIfcRepresentationMap MappingSource { get; } IIfcCartesianTransformationOperator MappingTarget { get; } }
public interface IIfcRepresentationMap : IPersistEntity { IIfcAxis2Placement MappingOrigin { get; } IIfcRepresentation MappedRepresentation { get; } }
public interface IIfcStyledItem : IIfcRepresentationItem { IIfcRepresentationItem Item { get; } IEnumerable<IIfcStyleAssignmentSelect> Styles { get; } }
public interface IIfcPresentationStyle : IPersistEntity, IIfcStyleAssignmentSelect { IfcLabel? Name { get; } }
public interface IIfcPresentationStyleAssignment : IPersistEntity, IIfcStyleAssignmentSelect { IEnumerable<IIfcPresentationStyle> Styles { get; } }
public interface IIfcSurfaceStyle : IIfcPresentationStyle { IEnumerable<IPersistEntity> Styles { get; } }
/// <summary>
/// Measures here, such as Transparency and the colour components, are plain double or double?,
/// whereas xBIM types them as measure structs such as IfcNormalisedRatioMeasure.
/// </summary>
public interface IIfcSurfaceStyleShading : IPersistEntity { IIfcColourRgb SurfaceColour { get; } double? Transparency { get; } }
public interface IIfcColourRgb : IPersistEntity { double Red { get; } double Green { get; } double Blue { get; } }
public interface IIfcIndexedColourMap : IPersistEntity { IIfcColourRgbList Colours { get; } IReadOnlyList<IfcPositiveInteger> ColourIndex { get; } }
public interface IIfcColourRgbList : IPersistEntity { IReadOnlyList<IReadOnlyList<double>> ColourList { get; } }

// Placements and points
public interface IIfcObjectPlacement : IPersistEntity { }
public interface IIfcLocalPlacement : IIfcObjectPlacement { IIfcObjectPlacement PlacementRelTo { get; } IIfcAxis2Placement RelativePlacement { get; } }
public interface IIfcPlacement : IIfcGeometricRepresentationItem { IIfcCartesianPoint Location { get; } }
public interface IIfcAxis2Placement3D : IIfcPlacement, IIfcAxis2Placement { IIfcDirection Axis { get; } IIfcDirection RefDirection { get; } }
public interface IIfcAxis2Placement2D : IIfcPlacement, IIfcAxis2Placement { IIfcDirection RefDirection { get; } }
public interface IIfcCartesianPoint : IIfcGeometricRepresentationItem, IIfcTrimmingSelect { IReadOnlyList<double> Coordinates { get; } }
public interface IIfcDirection : IIfcGeometricRepresentationItem { IReadOnlyList<double> DirectionRatios { get; } }
public interface IIfcVector : IIfcGeometricRepresentationItem { IIfcDirection Orientation { get; } double Magnitude { get; } }
public interface IIfcCartesianTransformationOperator : IIfcGeometricRepresentationItem { }
public interface IIfcCartesianTransformationOperator3D : IIfcCartesianTransformationOperator { IIfcDirection Axis1 { get; } IIfcDirection Axis2 { get; } IIfcCartesianPoint LocalOrigin { get; } double? Scale { get; } IIfcDirection Axis3 { get; } }
public interface IIfcCartesianTransformationOperator3DnonUniform : IIfcCartesianTransformationOperator3D { double? Scale2 { get; } double? Scale3 { get; } }

// Profiles
public interface IIfcProfileDef : IPersistEntity { }
public interface IIfcParameterizedProfileDef : IIfcProfileDef { IIfcAxis2Placement2D Position { get; } }
/// <summary>
/// XDim and YDim are plain doubles in this stub; xBIM types them as IfcPositiveLengthMeasure, as it
/// does the other profile dimensions below.
/// </summary>
public interface IIfcRectangleProfileDef : IIfcParameterizedProfileDef { double XDim { get; } double YDim { get; } }
public interface IIfcRectangleHollowProfileDef : IIfcRectangleProfileDef { double WallThickness { get; } }
public interface IIfcRoundedRectangleProfileDef : IIfcRectangleProfileDef { }
public interface IIfcCircleProfileDef : IIfcParameterizedProfileDef { double Radius { get; } }
public interface IIfcCircleHollowProfileDef : IIfcCircleProfileDef { double WallThickness { get; } }
public interface IIfcIShapeProfileDef : IIfcParameterizedProfileDef { double OverallWidth { get; } double OverallDepth { get; } double WebThickness { get; } double FlangeThickness { get; } }
public interface IIfcLShapeProfileDef : IIfcParameterizedProfileDef { double Depth { get; } double? Width { get; } double Thickness { get; } }
public interface IIfcUShapeProfileDef : IIfcParameterizedProfileDef { double Depth { get; } double FlangeWidth { get; } double WebThickness { get; } double FlangeThickness { get; } }
public interface IIfcTShapeProfileDef : IIfcParameterizedProfileDef { double Depth { get; } double FlangeWidth { get; } double WebThickness { get; } double FlangeThickness { get; } }
public interface IIfcZShapeProfileDef : IIfcParameterizedProfileDef { double Depth { get; } double FlangeWidth { get; } double WebThickness { get; } double FlangeThickness { get; } }
public interface IIfcCShapeProfileDef : IIfcParameterizedProfileDef { double Depth { get; } double Width { get; } double WallThickness { get; } double Girth { get; } }
public interface IIfcArbitraryClosedProfileDef : IIfcProfileDef { IIfcCurve OuterCurve { get; } }
public interface IIfcArbitraryProfileDefWithVoids : IIfcArbitraryClosedProfileDef { IEnumerable<IIfcCurve> InnerCurves { get; } }

// Solids, surfaces, topology
public interface IIfcSolidModel : IIfcGeometricRepresentationItem, IIfcBooleanOperand { }
public interface IIfcExtrudedAreaSolid : IIfcSolidModel { IIfcProfileDef SweptArea { get; } IIfcAxis2Placement3D Position { get; } IIfcDirection ExtrudedDirection { get; } double Depth { get; } }
public interface IIfcFacetedBrep : IIfcSolidModel { IIfcConnectedFaceSet Outer { get; } }
public interface IIfcBooleanResult : IIfcGeometricRepresentationItem, IIfcBooleanOperand { IfcBooleanOperator Operator { get; } IIfcBooleanOperand FirstOperand { get; } IIfcBooleanOperand SecondOperand { get; } }
public interface IIfcHalfSpaceSolid : IIfcGeometricRepresentationItem, IIfcBooleanOperand { IIfcSurface BaseSurface { get; } IfcBoolean AgreementFlag { get; } }
public interface IIfcPolygonalBoundedHalfSpace : IIfcHalfSpaceSolid { IIfcAxis2Placement3D Position { get; } IIfcBoundedCurve PolygonalBoundary { get; } }
public interface IIfcSurface : IIfcGeometricRepresentationItem { }
public interface IIfcPlane : IIfcSurface { IIfcAxis2Placement3D Position { get; } }
public interface IIfcCurveBoundedPlane : IIfcSurface { IIfcSurface BasisSurface { get; } IIfcCurve OuterBoundary { get; } IEnumerable<IIfcCurve> InnerBoundaries { get; } }
public interface IIfcFaceBasedSurfaceModel : IIfcGeometricRepresentationItem { IEnumerable<IIfcConnectedFaceSet> FbsmFaces { get; } }
public interface IIfcShellBasedSurfaceModel : IIfcGeometricRepresentationItem { IEnumerable<IIfcConnectedFaceSet> SbsmBoundary { get; } }
public interface IIfcConnectedFaceSet : IIfcRepresentationItem { IReadOnlyList<IIfcFace> CfsFaces { get; } }
public interface IIfcFace : IIfcRepresentationItem { IReadOnlyList<IIfcFaceBound> Bounds { get; } }
/// <summary>
/// IFC's IfcFaceBound also carries an Orientation flag that says whether the loop runs reversed;
/// this stub exposes only Bound.
/// </summary>
public interface IIfcFaceBound : IIfcRepresentationItem { IIfcLoop Bound { get; } }
public interface IIfcFaceOuterBound : IIfcFaceBound { }
public interface IIfcLoop : IIfcRepresentationItem { }
public interface IIfcPolyLoop : IIfcLoop { IReadOnlyList<IIfcCartesianPoint> Polygon { get; } }

// Tessellation
public interface IIfcTessellatedItem : IIfcGeometricRepresentationItem { }
public interface IIfcTessellatedFaceSet : IIfcTessellatedItem, IIfcBooleanOperand { IIfcCartesianPointList3D Coordinates { get; } IEnumerable<IIfcIndexedColourMap> HasColours { get; } }
/// <summary>
/// IFC4's IfcTriangulatedFaceSet also has a Normals attribute, which this stub does not expose.
/// </summary>
public interface IIfcTriangulatedFaceSet : IIfcTessellatedFaceSet { IReadOnlyList<IReadOnlyList<IfcPositiveInteger>> CoordIndex { get; } IReadOnlyList<IfcPositiveInteger> PnIndex { get; } }
public interface IIfcPolygonalFaceSet : IIfcTessellatedFaceSet { IEnumerable<IIfcIndexedPolygonalFace> Faces { get; } IReadOnlyList<IfcPositiveInteger> PnIndex { get; } }
public interface IIfcIndexedPolygonalFace : IIfcTessellatedItem { IReadOnlyList<IfcPositiveInteger> CoordIndex { get; } }
public interface IIfcIndexedPolygonalFaceWithVoids : IIfcIndexedPolygonalFace { IReadOnlyList<IReadOnlyList<IfcPositiveInteger>> InnerCoordIndices { get; } }
public interface IIfcCartesianPointList : IIfcGeometricRepresentationItem { }
public interface IIfcCartesianPointList2D : IIfcCartesianPointList { IReadOnlyList<IReadOnlyList<double>> CoordList { get; } }
public interface IIfcCartesianPointList3D : IIfcCartesianPointList { IReadOnlyList<IReadOnlyList<double>> CoordList { get; } }

// Curves
public interface IIfcCurve : IIfcGeometricRepresentationItem { }
public interface IIfcBoundedCurve : IIfcCurve { }
public interface IIfcPolyline : IIfcBoundedCurve { IReadOnlyList<IIfcCartesianPoint> Points { get; } }
public interface IIfcIndexedPolyCurve : IIfcBoundedCurve { IIfcCartesianPointList Points { get; } IEnumerable<IIfcSegmentIndexSelect> Segments { get; } }
public interface IIfcCompositeCurve : IIfcBoundedCurve { IEnumerable<IIfcCompositeCurveSegment> Segments { get; } }
public interface IIfcCompositeCurveSegment : IIfcGeometricRepresentationItem { IfcBoolean SameSense { get; } IIfcCurve ParentCurve { get; } }
public interface IIfcTrimmedCurve : IIfcBoundedCurve { IIfcCurve BasisCurve { get; } IEnumerable<IIfcTrimmingSelect> Trim1 { get; } IEnumerable<IIfcTrimmingSelect> Trim2 { get; } IfcBoolean SenseAgreement { get; } IfcTrimmingPreference MasterRepresentation { get; } }
public interface IIfcConic : IIfcCurve { IIfcAxis2Placement Position { get; } }
public interface IIfcCircle : IIfcConic { double Radius { get; } }
public interface IIfcLine : IIfcCurve { IIfcCartesianPoint Pnt { get; } IIfcVector Dir { get; } }
