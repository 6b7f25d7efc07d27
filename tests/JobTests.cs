using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static RhinoIfcLoader.Tests.Ifc;

namespace RhinoIfcLoader.Tests;

/// <summary>One test a job, through the plug-in as Rhino starts it (example/sample.ifc unless said).</summary>
public class JobTests
{
    [Fact]
    public void ImportWritesEveryProductReportsAndZooms()
    {
        var (doc, output) = Sample;
        Assert.Contains("[IFC] Done: 23 objects (full 23 / partial 0 / failed 0)", output);
        Assert.Contains("[IFC] Timing: openings", output);
        Assert.Contains("over 1 hosts", output);
        Assert.StartsWith("RhinoIfcPlainLoader v1.0.0", doc.Notes);
        Assert.Contains("Schema: IFC4", doc.Notes);
        Assert.Contains("no body 4", doc.Notes);   // site, building, two storeys
        // the view frames everything written: wall A's corner to the plinth, chairs on the upper floor
        var zoom = doc.Views.ActiveView.ActiveViewport.ZoomedBox;
        Assert.True(zoom.Min.X <= 0 && zoom.Max.X >= 10000 && zoom.Max.Z >= 3650 && zoom.Min.Y <= -2000);
    }

    [Fact]
    public void ModelUnitsAreScaledIntoDocumentUnits()
    {
        // 1 x 0.2 x 3 m in a metre model, 1 x 1 x 1 ft cube in a foot model, both into a mm document
        var wall = "#20=IFCRECTANGLEPROFILEDEF(.AREA.,$,$,1.,0.2);#21=IFCEXTRUDEDAREASOLID(#20,#3,#2,3.);" + Product(30, "IFCWALL", "W", "#21");
        SameBox(B(-500, -100, 0, 500, 100, 3000), Import(Model(wall, Metre)).Doc.Named("W").Box(), 1e-6);
        var feet = "IFCCONVERSIONBASEDUNIT(#40,.LENGTHUNIT.,'FOOT',#41);#40=IFCDIMENSIONALEXPONENTS(1,0,0,0,0,0,0);" +
                   "#41=IFCMEASUREWITHUNIT(IFCLENGTHMEASURE(0.3048),#42);#42=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.)";
        var cube = "#20=IFCRECTANGLEPROFILEDEF(.AREA.,$,$,1.,1.);#21=IFCEXTRUDEDAREASOLID(#20,#3,#2,1.);" + Product(30, "IFCWALL", "W", "#21");
        SameBox(B(-152.4, -152.4, 0, 152.4, 152.4, 304.8), Import(Model(cube, feet)).Doc.Named("W").Box(), 1e-6);
    }

    [Fact]
    public void LayersByStoreyAndClassAndUserText()
    {
        var doc = Sample.Doc;
        var wall = doc.Named("Wall A").Attributes;
        var layer = doc.Layers[wall.LayerIndex];
        Assert.Equal("Ground floor::IfcWall", layer.FullPath);
        Assert.Equal(MetadataMapper.ClassColor("IfcWall"), layer.Color);
        Assert.Equal("IfcWall", wall.GetUserString("IFC.Class"));
        Assert.Equal("Basic wall 200", wall.GetUserString("IFC.Type"));
        Assert.Equal("Concrete", wall.GetUserString("IFC.Material"));
        Assert.Equal("Ground floor", wall.GetUserString("IFC.Storey"));
        Assert.Equal("brep", wall.GetUserString("IFC.Geometry"));
        Assert.Equal("True", wall.GetUserString("IFC.Pset_WallCommon.IsExternal"));   // instance wins over type
        Assert.Equal("True", wall.GetUserString("IFC.Pset_WallCommon.LoadBearing"));  // from the type
        Assert.Equal("0.24", wall.GetUserString("IFC.Pset_WallCommon.ThermalTransmittance"));
        Assert.Null(wall.GetUserString("IFC.Custom_Data.Note"));
        Assert.Equal(22, wall.GetUserString("IFC.GlobalId").Length);
        var space = doc.Named("101").Attributes;
        Assert.Equal("Living room", space.GetUserString("IFC.LongName"));
        Assert.False(doc.Layers[space.LayerIndex].IsVisible);
        Assert.False(doc.Layers[doc.Named("Opening W1").Attributes.LayerIndex].IsVisible);
        Assert.Equal("Étage 1::IfcSlab", doc.Layers[doc.Named("Floor slab").Attributes.LayerIndex].FullPath);
        Assert.Equal("Screed; Insulation", doc.Named("Floor slab").Attributes.GetUserString("IFC.Material"));
    }

    [Fact]
    public void ProfileExtrusionsAreClosedBrepsOfTheirOutline()
    {
        var doc = Sample.Doc;
        foreach (var name in new[] { "Column C1", "Member L", "Member U", "Member T", "Member Z (oblique)", "Member C", "Member RHS", "Member CHS", "Floor slab" })
            Assert.True(((Brep)doc.Named(name).Geometry).IsSolid, name);
        SameBox(B(5900, 850, 0, 6100, 1150, 2800), doc.Named("Column C1").Box());
        SameBox(B(-40, 5950, 0, 40, 6050, 2000), doc.Named("Member L").Box());
        // oblique: 2000 along (0, 0.5, 1)
        SameBox(B(1444, 5930, 0, 1556, 6070 + 2000 / System.Math.Sqrt(5), 4000 / System.Math.Sqrt(5)), doc.Named("Member Z (oblique)").Box());
        // the slab's outline closes with a half circle of 2600 over its 4000 edge; the round hole makes extra faces
        var slab = doc.Named("Floor slab");
        SameBox(B(0, 0, 3000, 5200, 6600, 3200), slab.Box(), 1);
        Assert.True(((Brep)slab.Geometry).Faces.Count > 2 + 4 + 16);
        Assert.Equal(2 + 4 + 4, ((Brep)doc.Named("Member RHS").Geometry).Faces.Count);   // caps, outer and inner sides
    }

    [Fact]
    public void FacetedBrepsSurfaceModelsAndBoundedPlanesBecomeBreps()
    {
        var doc = Sample.Doc;
        var chair = doc.InstanceDefinitions.Single().GetObjects().Single().Geometry as Brep;
        Assert.True(chair.IsSolid);
        Assert.Equal(6, chair.Faces.Count);
        var ceiling = (Brep)doc.Named("Ceiling").Geometry;   // two coplanar faces capped as one
        Assert.Equal(1, ceiling.Faces.Count);
        SameBox(B(6500, -2000, 2700, 8500, -1000, 2700), doc.Named("Ceiling").Box());
        SameBox(B(8500, 0, 1000, 9300, 0, 1500), doc.Named("Sign").Box());
        Assert.Equal("brep", doc.Named("Sign").Attributes.GetUserString("IFC.Geometry"));
    }

    [Fact]
    public void TessellatedFaceSetsBecomeMeshes()
    {
        var doc = Sample.Doc;
        var pyramid = (Mesh)doc.Named("Sculpture").Geometry;
        Assert.Equal(6, pyramid.Faces.Count);
        SameBox(B(7000, 3000, 0, 8000, 4000, 1500), doc.Named("Sculpture").Box());
        // a square with a square void: eight triangles around the hole
        var panel = (Mesh)doc.Named("Panel").Geometry;
        Assert.Equal(8, panel.Faces.Count);
        Assert.Equal("mesh", doc.Named("Panel").Attributes.GetUserString("IFC.Geometry"));
    }

    [Fact]
    public void BooleanResultsAndHalfSpaceClips()
    {
        var doc = Sample.Doc;
        // wall B is cut down to 2400 over y 2000..4000 only: an L-shaped solid of 8 faces
        var wallB = (Brep)doc.Named("Wall B").Geometry;
        Assert.True(wallB.IsSolid);
        Assert.Equal(8, wallB.Faces.Count);
        SameBox(B(5000, 0, 0, 5200, 4000, 3000), doc.Named("Wall B").Box(), 1e-3);
        // the plinth is the union of two crossing boxes: a plus-shaped prism
        var plinth = (Brep)doc.Named("Plinth").Geometry;
        Assert.True(plinth.IsSolid);
        Assert.Equal(14, plinth.Faces.Count);
        SameBox(B(9000, 2500, 0, 10000, 3500, 300), doc.Named("Plinth").Box(), 1e-3);
    }

    [Fact]
    public void OpeningsAreCutFromTheirHosts()
    {
        var doc = Sample.Doc;
        var wall = (Brep)doc.Named("Wall A").Geometry;
        Assert.True(wall.IsSolid);
        Assert.Equal(6 + 4, wall.Faces.Count);   // the box and the hole's four sides
        SameBox(B(0, 0, 0, 5000, 200, 2800), doc.Named("Wall A").Box(), 1e-3);
    }

    [Fact]
    public void SharedMappedItemsBecomeOneBlock()
    {
        var doc = Sample.Doc;
        var def = doc.InstanceDefinitions.Single();
        Assert.Equal("IFC Chair #333", def.Name);
        var chairs = doc.Objects.Where(o => o.Geometry is InstanceReferenceGeometry).ToList();
        Assert.Equal(new[] { "Chair 1", "Chair 2", "Chair 3" }, chairs.Select(o => o.Attributes.Name).OrderBy(n => n));
        Assert.All(chairs, c => Assert.Equal(def.Id, ((InstanceReferenceGeometry)c.Geometry).ParentIdefId));
        // chair 3's target turns the cube a quarter about its corner at (450,0,0): it lands on the same footprint
        var xf = ((InstanceReferenceGeometry)doc.Named("Chair 3").Geometry).Xform;
        var corner = new Point3d(0, 450, 0);
        corner.Transform(xf);
        Near(3000, corner.X); Near(1000, corner.Y); Near(3200, corner.Z);
        // the table's source is used once: baked into a plain brep
        Assert.IsType<Brep>(doc.Named("Table").Geometry);
        SameBox(B(1500, 2500, 3200, 2700, 3300, 3950), doc.Named("Table").Box());
    }

    [Fact]
    public void StylesGiveColoursAndRenderMaterials()
    {
        var doc = Sample.Doc;
        var window = doc.Named("Window 1").Attributes;
        Assert.Equal(ObjectColorSource.ColorFromObject, window.ColorSource);
        Assert.Equal(System.Drawing.Color.FromArgb(153, 204, 230), window.ObjectColor);
        Assert.Equal("Glass", window.RenderMaterial.Name);
        Assert.Equal(0.6, window.RenderMaterial.ToMaterial(Rhino.Render.RenderTexture.TextureGeneration.Allow).Transparency, 6);
        // no styled item: the material's styled representation is the fallback
        Assert.Equal(System.Drawing.Color.FromArgb(191, 191, 184), doc.Named("Wall A").Attributes.ObjectColor);
        Assert.Equal(System.Drawing.Color.FromArgb(51, 102, 230), doc.Named("Sculpture").Attributes.ObjectColor);   // most used colour of the map
        Assert.Equal(System.Drawing.Color.FromArgb(51, 153, 76), doc.Named("Plinth").Attributes.ObjectColor);       // first operand's style
        Assert.Equal(ObjectColorSource.ColorFromLayer, doc.Named("Member L").Attributes.ColorSource);
        Assert.Equal(5, doc.RenderMaterials.Count());   // glass, concrete, chair red, map blue, plinth green
    }
}
