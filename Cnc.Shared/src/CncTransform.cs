/*
 * Applies a stored Rhino transform to a copy of a Brep and then rotates the copy about the Z axis
 * through a stored point, leaving the input Brep unchanged. The angle is given in degrees and
 * converted to radians once, in the constructor.
 */
using Rhino.Geometry;

namespace Cnc.Shared
{
  public class CncTransform
  {
    private readonly Transform t;
    private readonly double radians;
    private readonly Point3d p;

    public CncTransform(Transform t, Point3d p, double degrees = 0)
    {
      this.t = t;
      radians = CncExtensions.ToRadians(degrees);
      this.p = p;
    }

    public Brep Apply(Brep b)
    {
      var newB = b.DuplicateBrep();
      newB.Transform(t);
      newB.Rotate(radians, Vector3d.ZAxis, p);
      return newB;
    }
  }
}
