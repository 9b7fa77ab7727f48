/*
 * Kinds of owner an OBO_TOKEN can name, numbered from 1.
 */
namespace NetCfg.Interfaces
{
    internal enum OBO_TOKEN_TYPE
    {
        OBO_USER = 1,
        OBO_COMPONENT = 2,
        OBO_SOFTWARE = 3,
    }
}
