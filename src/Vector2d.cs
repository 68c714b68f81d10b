/*
 * Immutable pair of doubles, set once in the constructor and read through X and Y.
 */
namespace ZenteVel.RevitPlugin
{
  public class Vector2d
  {
    private double x;
    private double y;

    public Vector2d(
        double x,
        double y)
    {
      this.x = x;
      this.y = y;
    }

    public double X => x;
    public double Y => y;
  }
}
