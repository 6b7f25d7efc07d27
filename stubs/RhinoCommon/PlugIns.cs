// Stand-in for Rhino (RhinoCommon), which can't run here: plug-in base classes and file type lists.
// Nothing curved here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Rhino.FileIO;

namespace Rhino.PlugIns;

public abstract class PlugIn
{
    // constructing a plug-in object loads it; one object a class, as in Rhino
    internal static readonly ConcurrentDictionary<Type, PlugIn> Loaded = new();
    protected PlugIn() => Loaded[GetType()] = this;
}

public abstract class FileImportPlugIn : PlugIn
{
    protected abstract FileTypeList AddFileTypes(FileReadOptions options);
    protected abstract bool ReadFile(string filename, int index, RhinoDoc doc, FileReadOptions options);
    internal FileTypeList Types(FileReadOptions options) => AddFileTypes(options);
    internal bool Read(string filename, int index, RhinoDoc doc, FileReadOptions options) => ReadFile(filename, index, doc, options);
}

public sealed class FileTypeList
{
    internal readonly List<string> Ext = new();
    public int AddFileType(string description, string extension) { Ext.Add(extension.TrimStart('*', '.')); return Ext.Count - 1; }
}
