/*
 * Immutable three-component double vector whose components are fixed at construction and exposed
 * read-only; it can be stored as a MetaProperty value.
 */
namespace ZenteVel.RevitPlugin
{
  public class Vector3d
  {
    private double x;
    private double y;
    private double z;

    public Vector3d(
        double x,
        double y,
        double z)
    {
      this.x = x;
      this.y = y;
      this.z = z;
    }

    public double X => x;
    public double Y => y;
    public double Z => z;
  }
}
