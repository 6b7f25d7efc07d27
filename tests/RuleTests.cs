/*
 * Exercises the loader's smaller rules directly, each test on its own tiny IFC model: the polygon
 * triangulator, placement chains, profiles, trimmed and indexed curves, Booleans, name and colour
 * mapping, the import summary, error and cancel paths, and IFC2X3 reading. Most tests build text
 * with Model, Product and Extruded from Ifc, import it through the plug-in, then check one
 * object's bounding box or face count and the command-line output. Geometry is in millimetres
 * unless a test passes Metre, and the Esc test must run last in its method because the import
 * after TypeEscape is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using RhinoIfcLoader.Geometry;
using Xunit;
using static RhinoIfcLoader.Tests.Ifc;

namespace RhinoIfcLoader.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// A degree unit for plane angles, defined as 0.0174532925199433 radians (π/180); entities #40
    /// to #42 are free in Model's numbering.
    /// </summary>
    private const string Degree = "IFCCONVERSIONBASEDUNIT(#40,.PLANEANGLEUNIT.,'DEGREE',#41);#40=IFCDIMENSIONALEXPONENTS(0,0,0,0,0,0,0);" +
                                  "#41=IFCMEASUREWITHUNIT(IFCPLANEANGLEMEASURE(0.0174532925199433),#42);#42=IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.)";

    /// <summary>
    /// Lifts 2D pairs onto z = 0 so they can be fed to the triangulator.
    /// </summary>
    private static List<Point3d> Pts(params (double X, double Y)[] p) => p.Select(q => new Point3d(q.X, q.Y, 0)).ToList();

    /// <summary>A 1000 deep extrusion of profile #20 as product "P".</summary>
    private static string Extruded(string profileData) => profileData + "#21=IFCEXTRUDEDAREASOLID(#20,#3,#2,1000.);" + Product(30, "IFCMEMBER", "P", "#21");

    [Fact]
    public void Triangulator_FansConvexClipsConcaveMergesDuplicatesAndRefusesFlatRings()
    {
        // A convex square is fanned from its first vertex.
        Assert.Equal(new[] { (0, 1, 2), (0, 2, 3) }, PolygonTriangulator.Triangulate(Pts((0, 0), (1, 0), (1, 1), (0, 1))));
        // An L of six vertices, concave at (1,1): a fan from vertex 0 would cover the notch, so
        // ear clipping is needed.
        var l = Pts((0, 0), (2, 0), (2, 1), (1, 1), (1, 2), (0, 2));
        var tris = PolygonTriangulator.Triangulate(l);
        Assert.Equal(4, tris.Count);
        // Six vertices give 6 - 2 = 4 triangles; their areas, half each cross product's Z, must
        // add up to the L's area, 2 x 2 - 1 x 1 = 3.
        Near(3, tris.Sum(t => Math.Abs(Vector3d.CrossProduct(l[t.Item2] - l[t.Item1], l[t.Item3] - l[t.Item1]).Z) / 2));
        // a repeated point and the closing point are dropped; triangles keep the input's indices
        Assert.Equal(new[] { (0, 2, 3), (0, 3, 4) }, PolygonTriangulator.Triangulate(Pts((0, 0), (0, 0), (1, 0), (1, 1), (0, 1), (0, 0))));
        // Four collinear points have no area, so the triangulator returns null rather than an
        // empty list.
        Assert.Null(PolygonTriangulator.Triangulate(Pts((0, 0), (1, 0), (2, 0), (3, 0))));
    }

    [Fact]
    public void Placement_ChainsRelativePlacementsAndSurvivesDegenerateAxes()
    {
        // parent: (1000,0,0) turned a quarter about Z; child: (100,0,0) in the parent
        var chained = "#20=IFCLOCALPLACEMENT(#4,#21);#21=IFCAXIS2PLACEMENT3D(#22,#2,#23);#22=IFCCARTESIANPOINT((1000.,0.,0.));" +
                      "#23=IFCDIRECTION((0.,1.,0.));#24=IFCLOCALPLACEMENT(#20,#25);#25=IFCAXIS2PLACEMENT3D(#26,$,$);#26=IFCCARTESIANPOINT((100.,0.,0.));" +
                      Product(30, "IFCWALL", "W", "#12", "#24");
        // The reference direction (0,1,0) sends the child's local X to world Y, so its (100,0,0)
        // lands at (1000,100,0); the unrotated ±500 cube then spans x 500..1500 and y -400..600.
        SameBox(B(500, -400, 0, 1500, 600, 1000), Import(Model(chained)).Doc.Named("W").Box(), 1e-6);
        // a zero axis falls back to Z, a reference direction along the axis to some perpendicular
        var degenerate = "#20=IFCLOCALPLACEMENT(#4,#21);#21=IFCAXIS2PLACEMENT3D(#1,#22,#2);#22=IFCDIRECTION((0.,0.,0.));" +
                         Product(30, "IFCWALL", "W", "#12", "#20");
        // Here the reference direction (0,0,1) lies along the fallback Z axis, so any
        // perpendicular may be chosen and only Z and the width are checked.
        var box = Import(Model(degenerate)).Doc.Named("W").Box();
        Near(0, box.Min.Z); Near(1000, box.Max.Z);
        // Any turn about Z keeps the cube at least 1000 wide in X, up to about 1414 on the
        // diagonal.
        Assert.True(box.Max.X - box.Min.X >= 1000 - 1e-6);
    }

    [Fact]
    public void Profiles_RoundedRectangleIsRefusedAndLWidthDefaultsToDepth()
    {
        // The rounded rectangle is counted as a failed product, and its class is tallied among the
        // unsupported profiles.
        var rounded = Import(Model(Extruded("#20=IFCROUNDEDRECTANGLEPROFILEDEF(.AREA.,$,$,100.,50.,5.);")));
        Assert.Contains("Unsupported profile: IfcRoundedRectangleProfileDef×1", rounded.Output);
        Assert.Contains("failed 1", rounded.Output);
        // The L profile omits its width, so it takes the depth of 100; the outline is centred,
        // giving ±50 in X and Y.
        var angle = Import(Model(Extruded("#20=IFCLSHAPEPROFILEDEF(.AREA.,$,$,100.,$,10.,$,$,$);"))).Doc.Named("P");
        SameBox(B(-50, -50, 0, 50, 50, 1000), angle.Box());
        Assert.True(((Brep)angle.Geometry).IsSolid);
    }

    [Fact]
    public void Curves_TrimmedArcsFollowTheAngleUnitAndSense()
    {
        // a half circle of 500 from 0 to 180 degrees against the circle's sense (the lower half), closed by
        // a trimmed line whose parameter runs along its vector of 1000
        string Profile(string end) => "#20=IFCARBITRARYCLOSEDPROFILEDEF(.AREA.,$,#50);#50=IFCCOMPOSITECURVE((#51,#52),.F.);" +
            "#51=IFCCOMPOSITECURVESEGMENT(.CONTINUOUS.,.T.,#53);#52=IFCCOMPOSITECURVESEGMENT(.CONTINUOUS.,.T.,#54);" +
            // Trim2's point disagrees with its parameter: the master representation says which counts
            $"#53=IFCTRIMMEDCURVE(#55,(IFCPARAMETERVALUE(0.)),(#62,IFCPARAMETERVALUE({end})),.F.,.PARAMETER.);#62=IFCCARTESIANPOINT((0.,500.));" +
            "#55=IFCCIRCLE(#56,500.);#56=IFCAXIS2PLACEMENT2D(#57,$);#57=IFCCARTESIANPOINT((0.,0.));" +
            "#54=IFCTRIMMEDCURVE(#58,(IFCPARAMETERVALUE(0.)),(IFCPARAMETERVALUE(1.)),.T.,.PARAMETER.);" +
            "#58=IFCLINE(#59,#60);#59=IFCCARTESIANPOINT((-500.,0.));#60=IFCVECTOR(#61,1000.);#61=IFCDIRECTION((1.,0.));";
        // With the degree unit, the trim parameter 180 means a half turn; the point (0,500) in
        // Trim2 is ignored because the trimming preference is PARAMETER.
        var inDegrees = Import(Model(Extruded(Profile("180.")), angle: Degree)).Doc.Named("P");
        var inRadians = Import(Model(Extruded(Profile("3.14159265358979")))).Doc.Named("P");
        SameBox(B(-500, -500, 0, 500, 0, 1000), inDegrees.Box(), 1e-6);
        // 180 degrees and π radians must give the same solid: the lower half disc (sense .F.) from
        // y -500 to 0, closed by the line from (-500,0) to (500,0).
        SameBox(inDegrees.Box(), inRadians.Box(), 1e-6);
        Assert.True(((Brep)inDegrees.Geometry).IsSolid);
    }

    [Fact]
    public void Curves_IndexedArcsReversedSegmentsAndGapsWithinTolerance()
    {
        // line, arc through (500,1500), line back: a house-shaped outline with a round roof
        var indexed = "#20=IFCARBITRARYCLOSEDPROFILEDEF(.AREA.,$,#50);#50=IFCINDEXEDPOLYCURVE(#51,(IFCLINEINDEX((1,2,3)),IFCARCINDEX((3,4,5)),IFCLINEINDEX((5,1))),$);" +
                      "#51=IFCCARTESIANPOINTLIST2D(((0.,0.),(1000.,0.),(1000.,1000.),(500.,1500.),(0.,1000.)));";
        // The arc index (3,4,5) runs through (500,1500), so the roof's top is exactly y 1500.
        var house = Import(Model(Extruded(indexed))).Doc.Named("P");
        SameBox(B(0, 0, 0, 1000, 1500, 1000), house.Box(), 1e-6);
        Assert.True(((Brep)house.Geometry).IsSolid);
        // the second segment runs against its polyline
        var composite = "#20=IFCARBITRARYCLOSEDPROFILEDEF(.AREA.,$,#50);#50=IFCCOMPOSITECURVE((#51,#52),.F.);" +
                        "#51=IFCCOMPOSITECURVESEGMENT(.CONTINUOUS.,.T.,#53);#52=IFCCOMPOSITECURVESEGMENT(.CONTINUOUS.,.F.,#54);" +
                        "#53=IFCPOLYLINE((#60,#61,#62));#54=IFCPOLYLINE((#60,#63,#62));#60=IFCCARTESIANPOINT((0.,0.));" +
                        "#61=IFCCARTESIANPOINT((1000.,0.));#62=IFCCARTESIANPOINT((1000.,1000.));#63=IFCCARTESIANPOINT((0.,1000.));";
        // Reversed, the second polyline runs (1000,1000), (0,1000), (0,0), closing the square with
        // the first one.
        var square = Import(Model(Extruded(composite))).Doc.Named("P");
        Assert.True(((Brep)square.Geometry).IsSolid);
        // Four sides and two caps.
        Assert.Equal(6, ((Brep)square.Geometry).Faces.Count);
        // an outline that misses its start by 0.05 mm is closed, in a mm and in a metre model; by 5 mm it is refused
        string Gap(double gap, double scale) => $"#20=IFCARBITRARYCLOSEDPROFILEDEF(.AREA.,$,#50);#50=IFCPOLYLINE((#60,#61,#62,#63,#64));" +
            $"#60=IFCCARTESIANPOINT((0.,0.));#61=IFCCARTESIANPOINT(({scale},0.));#62=IFCCARTESIANPOINT(({scale},{scale}));" +
            $"#63=IFCCARTESIANPOINT((0.,{scale}));#64=IFCCARTESIANPOINT(({gap * scale / 1000},0.));" +
            $"#21=IFCEXTRUDEDAREASOLID(#20,#3,#2,{scale});" + Product(30, "IFCMEMBER", "P", "#21");
        // The last point sits at gap * scale / 1000: 0.05 mm in the mm model and 0.00005 m in the
        // metre model, both within the closing tolerance.
        Assert.Contains("full 1", Import(Model(Gap(0.05, 1000))).Output);
        Assert.Contains("full 1", Import(Model(Gap(0.05, 1), Metre)).Output);
        // 5 mm, written as 0.005 m in a metre model, is beyond the tolerance, so the outline is
        // reported as unsupported.
        Assert.Contains("Unsupported profile outer curve: IfcPolyline×1", Import(Model(Gap(5, 1), Metre)).Output);
    }

    [Fact]
    public void Booleans_DifferenceIntersectionAndHalfSpaceUnion()
    {
        // #12 is the cube -500..500 x -500..500 x 0..1000; #20 the same moved by (500,500,500)
        string Op(string op, string second) => "#20=IFCEXTRUDEDAREASOLID(#13,#21,#2,1000.);#21=IFCAXIS2PLACEMENT3D(#22,$,$);" +
            $"#22=IFCCARTESIANPOINT((500.,500.,500.));#23=IFCBOOLEANRESULT(.{op}.,#12,{second});" + Product(30, "IFCWALL", "W", "#23");
        // Subtracting the shifted cube removes a 500 cube corner: the six original faces, trimmed,
        // plus three notch faces give nine.
        var diff = (Brep)Import(Model(Op("DIFFERENCE", "#20"))).Doc.Named("W").Geometry;
        Assert.True(diff.IsSolid);
        Assert.Equal(9, diff.Faces.Count);   // a cube with a corner notch
        // The overlap of the two cubes is the quarter block x 0..500, y 0..500, z 500..1000.
        SameBox(B(0, 0, 500, 500, 500, 1000), ((Brep)Import(Model(Op("INTERSECTION", "#20"))).Doc.Named("W").Geometry).GetBoundingBox(true), 1e-6);
        // a half space takes part in differences only: anything else keeps the first operand, partial
        var half = Import(Model(Op("UNION", "#24") + "#24=IFCHALFSPACESOLID(#25,.F.);#25=IFCPLANE(#3);"));
        Assert.Contains("Unsupported Boolean operator (HalfSpace): UNION×1", half.Output);
        Assert.Contains("partial 1", half.Output);
        SameBox(B(-500, -500, 0, 500, 500, 1000), half.Doc.Named("W").Box(), 1e-6);
    }

    /// <summary>
    /// The mapper's text and colour rules are called directly; the layer check imports a model.
    /// </summary>
    [Fact]
    public void Mapper_CleansNamesColoursClassesAndFallsBackToUnassigned()
    {
        // Surrounding blanks are trimmed and the layer separator "::" turns into a dash.
        Assert.Equal("a-b", MetadataMapper.Clean("  a::b "));
        Assert.Equal("x", MetadataMapper.Clean("((x"));
        // A name left empty after cleaning becomes "unnamed".
        Assert.Equal("unnamed", MetadataMapper.Clean("("));
        Assert.Equal("unnamed", MetadataMapper.Clean(" "));
        var c = MetadataMapper.ClassColor("IfcWall");
        Assert.Equal(c, MetadataMapper.ClassColor("IfcWall"));
        Assert.NotEqual(c, MetadataMapper.ClassColor("IfcSlab"));
        // Class colours are repeatable per class and kept to channels 80..219.
        Assert.All(new[] { c.R, c.G, c.B }, v => Assert.InRange(v, 80, 219));
        // a product in no spatial structure
        var loose = "#20=IFCWALL('1P00000000000000000020',$,'W',$,$,#4,#21,$,$);#21=IFCPRODUCTDEFINITIONSHAPE($,$,(#22));#22=IFCSHAPEREPRESENTATION(#8,$,'X',(#12));";
        // Without an IFCRELCONTAINEDINSPATIALSTRUCTURE, the wall goes under the "Unassigned"
        // storey layer and storey text.
        var doc = Import(Model(loose)).Doc;
        Assert.Equal("Unassigned::IfcWall", doc.Layers[doc.Named("W").Attributes.LayerIndex].FullPath);
        Assert.Equal("Unassigned", doc.Named("W").Attributes.GetUserString("IFC.Storey"));
    }

    [Fact]
    public void Summary_ListsTheMostFrequentSkipsAndCapsErrorSamples()
    {
        var s = new ImportSummary();
        // Eleven skip reasons r1..r11, each seen as often as its number.
        var skips = Enumerable.Range(1, 11).ToDictionary(i => "r" + i, i => i);
        var text = s.SkipSummary(skips);
        Assert.StartsWith("r11×11, r10×10", text);
        // Eight reasons are listed, most frequent first (r11 down to r4), and the remaining three
        // are counted.
        Assert.EndsWith("r4×4, +3 more", text);
        Assert.Equal("none", s.SkipSummary(new Dictionary<string, int>()));
        // Every error is counted, but only the first five are kept as samples.
        for (int i = 0; i < 7; i++) s.Error("IfcWall", new InvalidOperationException("e" + i));
        Assert.Equal(7, s.Errors);
        Assert.Equal(5, s.ErrorSamples.Count);
    }

    [Fact]
    public void Import_CountsAThrowingProductRefusesAnUnreadableFileAndStopsOnEsc()
    {
        // the first wall's placement has no location: it throws, and the second is still written
        var data = "#20=IFCLOCALPLACEMENT($,#21);#21=IFCAXIS2PLACEMENT3D($,$,$);" + Product(30, "IFCWALL", "Bad", "#12", "#20") + Product(40, "IFCWALL", "Good", "#12");
        // Wall "Bad" and wall "Good" use separate entity ranges (#30.. and #40..), so only Bad's
        // placement is broken.
        var (doc, output) = Import(Model(data));
        Assert.Contains("errors 1", output);
        Assert.Contains("Error sample: IfcWall: ", output);
        Assert.Single(doc.Objects, o => o.Attributes.Name == "Good");

        // Text that is not STEP is refused with a message and leaves the document empty.
        var bad = Import("not an IFC file");
        Assert.Contains("[IFC] Cannot read", bad.Output);
        Assert.Empty(bad.Doc.Objects);

        // TypeEscape queues an Esc that the next import sees, so it stops with a partial result
        // recorded in the notes.
        RhinoApp.TypeEscape();
        var (stopped, said) = Import(Model(data));
        Assert.Contains("Cancelled (partial import)", said);
        Assert.Contains("Note: partial import, cancelled with Esc", stopped.Notes);
    }

    [Fact]
    public void Reader_Ifc2x3SpacesStylesAndEscapes()
    {
        // An IFC2X3 space named with a \X2\ escape and a doubled quote, aggregated under storey
        // #10, with a red style on the cube through an IFCPRESENTATIONSTYLEASSIGNMENT.
        var data = "#20=IFCSPACE('1P00000000000000000020',$,'R\\X2\\00FC\\X0\\m',$,$,#4,#21,'Long ''name''',.ELEMENT.,.INTERNAL.,$);" +
                   "#21=IFCPRODUCTDEFINITIONSHAPE($,$,(#22));#22=IFCSHAPEREPRESENTATION(#8,'Body','X',(#12));" +
                   "#23=IFCRELAGGREGATES('1P00000000000000000023',$,$,$,#10,(#20));" +
                   "#24=IFCSTYLEDITEM(#12,(#25),$);#25=IFCPRESENTATIONSTYLEASSIGNMENT((#26));#26=IFCSURFACESTYLE('S',.BOTH.,(#27));" +
                   "#27=IFCSURFACESTYLESHADING(#28);#28=IFCCOLOURRGB($,1.,0.,0.);";
        var (doc, output) = Import(Model(data, schema: "IFC2X3"));
        // The expected name shows the \X2\00FC\X0\ escape read as ü.
        var space = doc.Named("Rüm").Attributes;
        Assert.Equal("Long 'name'", space.GetUserString("IFC.LongName"));
        // The styled item on #12 sets the object colour: 1, 0, 0 scaled to 255, 0, 0.
        Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0), space.ObjectColor);
        Assert.Contains("Schema: IFC2X3", doc.Notes);
    }
}
