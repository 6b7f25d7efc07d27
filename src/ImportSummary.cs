/*
 * Gathers counts and notes from one import and reports them. Other code bumps the public counters
 * and calls CountClass and Error for each product. At the end, WriteToCommandLine prints the
 * totals to the Rhino command line and BuildNotes returns the same figures as text. Both take the
 * dictionary of skipped, unsupported classes from the caller, and both use SkipSummary to shorten
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;

namespace RhinoIfcLoader
{
    internal sealed class ImportSummary
    {
        /// <summary>
        /// Produced objects are Converted plus PartialProducts, and NoGeometry is reported as
        /// failed. NoBody appears only in BuildNotes.
        /// </summary>
        public int Products, NoBody, Converted, PartialProducts, NoGeometry, Errors;
        /// <summary>
        /// DocumentWriter adds a block definition's BReps and meshes to these counts once, when the
        /// definition is created. Each block instance does not add them again.
        /// </summary>
        public int Breps, ClosedSolids, MeshCount, AddFailures;
        public int BlockDefs, BlockInstances;
        public int RenderMaterials;
        public bool Cancelled;
        public readonly Dictionary<string, int> PerClass = new Dictionary<string, int>();
        public readonly List<string> ErrorSamples = new List<string>();

        public void CountClass(string cls)
        {
            // When the class is missing, TryGetValue leaves cur at 0, so the first call stores 1.
            PerClass.TryGetValue(cls, out var cur);
            PerClass[cls] = cur + 1;
        }

        public void Error(string cls, Exception ex)
        {
            Errors++;
            // Errors counts every failure, but only the first five messages are kept as samples.
            if (ErrorSamples.Count < 5) ErrorSamples.Add(cls + ": " + ex.Message);
        }

        public string SkipSummary(Dictionary<string, int> skips, int max = 8)
        {
            // BuildNotes calls this without checking, so an empty dictionary gives the word
            // "none". WriteToCommandLine only calls it when there are skips.
            if (skips.Count == 0) return "none";
            // The entries are sorted by count, highest first. For example, with {A:3, B:5} this
            // gives "B×5, A×3". With 10 entries and max 8, it also adds ", +2 more".
            var top = skips.OrderByDescending(kv => kv.Value).Take(max).Select(kv => $"{kv.Key}×{kv.Value}");
            var s = string.Join(", ", top);
            if (skips.Count > max) s += $", +{skips.Count - max} more";
            return s;
        }

        public void WriteToCommandLine(Dictionary<string, int> skips, double seconds)
        {
            int produced = Converted + PartialProducts;
            RhinoApp.WriteLine($"[IFC] {(Cancelled ? "Cancelled (partial import)" : "Done")}: {produced} objects (full {Converted} / partial {PartialProducts} / failed {NoGeometry}) in {seconds:0.0}s");
            RhinoApp.WriteLine($"[IFC] BReps {Breps} (closed solids {ClosedSolids}) / meshes {MeshCount} / " +
                               $"add failures {AddFailures} / errors {Errors}");
            if (BlockDefs > 0)
                RhinoApp.WriteLine($"[IFC] Blocks: {BlockDefs} definitions / {BlockInstances} instances" +
                                   " (shared geometry is blocked; BRep/mesh counts include each definition once)");
            if (RenderMaterials > 0)
                RhinoApp.WriteLine($"[IFC] Materials: {RenderMaterials} render materials created from IFC surface styles");
            if (PerClass.Count > 0)
            {
                // Only the 15 most frequent classes are listed, and the remaining classes are
                // counted in the suffix.
                var top = PerClass.OrderByDescending(kv => kv.Value).Take(15).Select(kv => $"{kv.Key} {kv.Value}");
                var s = string.Join(", ", top);
                if (PerClass.Count > 15) s += $", +{PerClass.Count - 15} more classes";
                RhinoApp.WriteLine($"[IFC] By class: {s}");
            }
            if (skips.Count > 0)
                RhinoApp.WriteLine($"[IFC] Skipped (unsupported): {SkipSummary(skips, 8)}");
            foreach (var e in ErrorSamples)
                RhinoApp.WriteLine($"[IFC]   Error sample: {e}");
        }

        public string BuildNotes(string path, string? schema, string version, Dictionary<string, int> skips)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"RhinoIfcPlainLoader v{version}");
            sb.AppendLine($"Source file: {path}");
            sb.AppendLine($"Schema: {schema}");
            // Uses local time, not UTC.
            sb.AppendLine($"Imported at: {DateTime.Now:yyyy-MM-dd HH:mm}");
            sb.AppendLine($"Objects: full {Converted} / partial {PartialProducts} / failed {NoGeometry} / no body {NoBody}");
            sb.AppendLine($"BReps {Breps} (closed solids {ClosedSolids}) / meshes {MeshCount} / add failures {AddFailures} / errors {Errors}");
            if (BlockDefs > 0)
                sb.AppendLine($"Blocks: {BlockDefs} definitions / {BlockInstances} instances");
            if (RenderMaterials > 0)
                sb.AppendLine($"Render materials: {RenderMaterials} (from IFC surface styles)");
            sb.AppendLine($"Unsupported: {SkipSummary(skips, 8)}");
            if (Cancelled) sb.AppendLine("Note: partial import, cancelled with Esc");
            return sb.ToString();
        }
    }
}
