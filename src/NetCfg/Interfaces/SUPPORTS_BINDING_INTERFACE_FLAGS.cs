/*
 * Values 1 and 2 tell lower and upper binding interfaces apart.
 */
namespace NetCfg.Interfaces
{
    internal enum SUPPORTS_BINDING_INTERFACE_FLAGS
    {
        NCF_LOWER = 1,
        NCF_UPPER = 2,
    }
}
