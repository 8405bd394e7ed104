/*
 * Client features the context reports; None is the default zero value.
 */
namespace Welletec.Pilot.Core
{
    public enum ClientFeatures
    {
        None,
        ECM
    }
}
