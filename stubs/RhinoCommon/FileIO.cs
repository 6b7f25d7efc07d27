// Stand-in for Rhino (RhinoCommon), which can't run here: file read options (none needed).
// Nothing curved here.
namespace Rhino.FileIO;

public class FileReadOptions { }
