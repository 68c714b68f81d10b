/*
 * PrfString subclass that adds nothing, giving composition values a separate type.
 */
namespace ZenteVel.RevitPlugin.Prf
{
    class PrfComposition : PrfString
    {
        public PrfComposition()
        {

        }
    }
}
