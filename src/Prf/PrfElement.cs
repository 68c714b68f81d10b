/*
 * PrfString subclass that adds nothing, giving element values a separate type.
 */
namespace ZenteVel.RevitPlugin.Prf
{
    class PrfElement : PrfString
    {
        public PrfElement()
        {

        }
    }
}
