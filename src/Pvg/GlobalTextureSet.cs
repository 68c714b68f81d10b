namespace ZenteVel.RevitPlugin.Pvg
{
    /// <summary>
    /// The textures of a bucket. The reader skips the texel data, so nothing is stored here.
    /// </summary>
    internal class GlobalTextureSet
    {
    }
}
