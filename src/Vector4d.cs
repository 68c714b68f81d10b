/*
 * Immutable four-component double vector fixed at construction; Matrix4d.setRow reads its X, Y, Z
 * and W to fill one row of the matrix.
 */
namespace ZenteVel.RevitPlugin
{
  public class Vector4d
  {
    private double x;
    private double y;
    private double z;
    private double w;

    public Vector4d(
        double x,
        double y,
        double z,
        double w)
    {
      this.x = x;
      this.y = y;
      this.z = z;
      this.w = w;
    }

    public double X => x;
    public double Y => y;
    public double Z => z;
    public double W => w;
  }
}
