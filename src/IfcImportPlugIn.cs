/*
 * Registers .ifc as an import type and runs each chosen file through one pass over its products.
 * For each product, GeometryConverter builds the body, MetadataMapper builds the attributes, and
 * DocumentWriter writes it into the document, placed by its IFC placement and then scaled into
 * document units. ImportSummary counts how every product ended, and ConversionContext collects
 * skip reasons along the way. After the loop the plug-in prints the report and timing, replaces
 * the document notes and zooms every view to what was written.
 */
using System;
using System.Diagnostics;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using RhinoIfcLoader.Geometry;

// Rhino identifies a plug-in by its assembly's Guid.
[assembly: System.Runtime.InteropServices.Guid("5b0c7d1e-2f6a-4c38-9e51-7a4d2c9f0b63")]

namespace RhinoIfcLoader
{
    /// <summary>
    /// Rhino loads this class and hands it every .ifc file chosen in File &gt; Import.
    /// </summary>
    public class IfcImportPlugIn : FileImportPlugIn
    {
        /// <summary>
        /// Set only by the Esc handler and cleared at the start of each ReadFile; the product loop
        /// reads it between products.
        /// </summary>
        private bool _escape;

        public IfcImportPlugIn()
        {
            // The handler only raises the flag; the loop checks it after RhinoApp.Wait, so Esc
            // stops the import between two products, never inside one.
            RhinoApp.EscapeKeyPressed += (s, e) => _escape = true;
        }

        protected override FileTypeList AddFileTypes(FileReadOptions options)
        {
            var types = new FileTypeList();
            types.AddFileType("IFC (*.ifc)", "ifc");
            return types;
        }

        protected override bool ReadFile(string filename, int index, RhinoDoc doc, FileReadOptions options)
        {
            ModelReader reader;
            // When the file cannot be opened, nothing is written and the import reports failure.
            try { reader = ModelReader.Open(filename); }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[IFC] Cannot read {filename}: {ex.Message}");
                return false;
            }

            // Disposing here closes the reader even if an exception escapes the report or zoom
            // code below.
            using (reader)
            {
                var sw = Stopwatch.StartNew();
                // The face-build counters are static, so this run reports its own share of them.
                double faceSeconds0 = SolidConverter.FaceBuildSeconds;
                int faceCalls0 = SolidConverter.FaceBuildCalls;
                var ctx = new ConversionContext(reader);
                var converter = new GeometryConverter(ctx, reader);
                var mapper = new MetadataMapper(doc, reader);
                var summary = new ImportSummary();
                var writer = new DocumentWriter(doc, summary, ctx);
                // Model units → document units, applied after each product's placement.
                var unitScale = Transform.Scale(Point3d.Origin,
                    reader.MetersPerUnit * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem));

                // Clearing the flag keeps an Esc pressed before this import from cancelling it.
                _escape = false;
                foreach (var prod in reader.Products)
                {
                    RhinoApp.Wait();   // lets Esc in
                    if (_escape) { summary.Cancelled = true; break; }
                    summary.Products++;
                    string cls = prod.ExpressType.ExpressName;
                    // An exception from one product is recorded under its IFC class, and the loop
                    // goes on with the next.
                    try
                    {
                        var geo = converter.Convert(prod);
                        // Each counted product ends in exactly one bucket: NoBody when Convert
                        // gives null, NoGeometry when the writer adds nothing, PartialProducts or
                        // Converted, or an error.
                        if (geo == null) { summary.NoBody++; continue; }
                        var attrs = mapper.BuildAttributes(prod, geo);
                        // The placement is applied first and the unit scale after it. For example,
                        // with a millimetre model in a metre document the scale is 0.001, so a
                        // placement offset of 5000 lands at 5.
                        var worldXf = unitScale * PlacementConverter.ToTransform(prod.ObjectPlacement, ctx);
                        if (writer.Write(geo, attrs, worldXf, reader.MaterialStyleOf(prod)) == 0) { summary.NoGeometry++; continue; }
                        if (geo.Partial) summary.PartialProducts++; else summary.Converted++;
                        summary.CountClass(cls);
                    }
                    catch (Exception ex) { summary.Error(cls, ex); }
                }

                summary.WriteToCommandLine(ctx.Skips, sw.Elapsed.TotalSeconds);
                // Both face-build figures are differences from the values read before the loop.
                RhinoApp.WriteLine($"[IFC] Timing: openings {converter.SubtractSeconds:0.00}s over {converter.SubtractHosts} hosts" +
                                   (converter.WorstHost != null ? $" (worst {converter.WorstHost} {converter.WorstSeconds:0.00}s)" : "") +
                                   $", face builds {SolidConverter.FaceBuildSeconds - faceSeconds0:0.00}s over {SolidConverter.FaceBuildCalls - faceCalls0} calls");
                // Assigning Notes replaces any notes the document already had.
                doc.Notes = summary.BuildNotes(filename, reader.SchemaString,
                    typeof(IfcImportPlugIn).Assembly.GetName().Version?.ToString(), ctx.Skips);
                // When nothing was written the bounds stay invalid, and the views keep their zoom.
                if (writer.Bounds.IsValid)
                    foreach (var view in doc.Views) view.ActiveViewport.ZoomBoundingBox(writer.Bounds);
                doc.Views.Redraw();
            }
            // Only a failed open returns false; a cancelled import, or one where every product
            // failed, still returns true.
            return true;
        }
    }
}
