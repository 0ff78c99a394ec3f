/*
 * Names NAT behaviours. Unknow, the first member, is the zero default.
 */
namespace SelmeVex
{
    public enum NatType
    {
        Unknow,
        RestrictedCone,
        PortRestrictedCone,
        Symmetric
    }
}
