/*
 * A PrfString subclass that adds nothing beyond the inherited Name formatting.
 */
namespace ZenteVel.RevitPlugin.Prf
{
    class PrfSpatialElement : PrfString
    {
        public PrfSpatialElement(){}
    }
}
