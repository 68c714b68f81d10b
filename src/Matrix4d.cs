/*
 * Holds a 4x4 matrix of doubles in 16 slots, filled row by row through setRow.
 */
namespace ZenteVel.RevitPlugin
{
  public class Matrix4d
  {
    public void setRow(int r, Vector4d vector4d)
    {
      // Row r's components go to slots r, r+4, r+8 and r+12, so the array is column-major; r must
      // be 0 to 3.
      m_values[r] = vector4d.X;
      m_values[r + 4] = vector4d.Y;
      m_values[r + 8] = vector4d.Z;
      m_values[r + 12] = vector4d.W;
    }

    private double[] m_values = new double[16];
  }
}
