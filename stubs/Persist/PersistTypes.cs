// Stand-in for the persistence server's interface library (Ixvera.ctlrsvc.Persist.Types): the
// resource and attribute ids that MCat2 uses, written from its callers only.
namespace Ixvera.ctlrsvc.Persist.Types
{
    /// <summary>Resource ids. The data file names them; 0 is the unnamed top of the tree.</summary>
    public enum Resources
    {
        RES_ROOT_ITEM = 1,
        RES_PAPER_FORMAT_LIST,
        RES_PAPER_FORMAT,
        RES_MCAT,
        RES_MEDIA_CATALOGUE_CURRENT,
        RES_MEDIA_CATALOGUE_FACTORY_DEFAULT,
        RES_SPECIAL_MEDIA_LIST,
        RES_SPECIAL_MEDIA_ITEM,
        RES_MCAT_SETTINGS,
        RES_MEDIA_FAMILY_LIST,
        RES_MEDIA_FAMILY,
        RES_MEDIA_PRINT_MODE_LIST,
        RES_MEDIA_PRINT_MODE_ITEM,
        RES_PARAMETER_DETAIL_LIST,
        RES_PARAMETER_DETAIL,
        RES_LIST_VALUES,
        RES_VALUE,
        RES_MEDIA_ITEM,
        RES_GENERIC_PARAMETER_LIST,
        RES_MEDIA_PARAMETER_LIST,
        RES_ADJUST_PARAMETER_LIST,
        RES_PARAMETER
    }

    /// <summary>Attribute ids. RA_ are read-only, WA_ and RW_ read-write (not enforced).</summary>
    public enum Attributes
    {
        RA_NAME = 1,
        RA_IIMPERIAL_NAME,
        RA_REMPAPI_PAPER_FORMAT,
        RA_LENGTH,
        RA_WIDTH,
        RA_SPECIAL_MEDIA_TYPE,
        RA_MEDIA_ID,
        RA_DESCRIPTION,
        RA_FACTORY_INSTALLED,
        RA_KEY,
        RA_VALUE,
        RA_EDITABLE,
        RA_LICENSED,
        RA_VISIBLE,
        RA_MIN_RANGE,
        RA_MAX_RANGE,
        RA_MEDMNGR_PARAM_DEFINED,
        WA_DEFAULT_MEDIA_FAMILY,
        WA_DEFAULT_MEDIA_MODE,
        WA_ACTIVE,
        RW_RESTORE_CF_DEFAULTS
    }
}
