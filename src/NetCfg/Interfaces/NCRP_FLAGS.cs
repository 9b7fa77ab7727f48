/*
 * Flag values for querying or showing a property user interface.
 */
namespace NetCfg.Interfaces
{
    internal enum NCRP_FLAGS
    {
        NCRP_QUERY_PROPERTY_UI = 1,
        NCRP_SHOW_PROPERTY_UI = 2,
    }
}
