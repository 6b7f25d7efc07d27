// Stand-in for Rhino (RhinoCommon), which can't run here: the one view of a headless document.
// Nothing is drawn (nothing curved here); the viewport keeps the box of its last zoom.
using Rhino.Geometry;

namespace Rhino.Display;

public class RhinoView
{
    internal RhinoView() { }
    public RhinoViewport ActiveViewport { get; } = new();
}

public class RhinoViewport
{
    internal RhinoViewport() { }
    // stand-in extra: the box of the last successful ZoomBoundingBox, what Rhino would show
    public BoundingBox ZoomedBox { get; private set; } = BoundingBox.Unset;
    public bool ZoomBoundingBox(BoundingBox box)
    {
        if (!box.IsValid) return false;
        ZoomedBox = box;
        return true;
    }
}
