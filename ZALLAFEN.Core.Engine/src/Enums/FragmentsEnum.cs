/*
 * Declares one enumeration of thirty members, numbered without gaps or repeats from ERROR at 0 to
 * FL_SL2018 at 29.
 */
namespace ZALLAFEN.Core.Engine.Enums
{
    public enum FragmentsEnum
    {
        /// <summary>
        /// Zero is the default of any unassigned FragmentsEnum field, so an unset value reads as
        /// ERROR.
        /// </summary>
        ERROR = 0,
        SECURITY_PARAMS = 1,
        SECURITY_CONSTANTS = 2,
        SECURITY_KEYS = 3,
        PAYLOAD_CREDENTIALS1 = 4,
        PAYLOAD_CREDENTIALS2 = 5,
        PAYLOAD_CREDENTIALS3 = 6,
        PAYLOAD_CREDENTIALS_TIMEOUTS = 7,
        PAYLOAD_CREDENTIALS_INFO = 8,
        NAVIGATION = 9,
        UPDATES = 10,
        ROUTING = 11,
        LOGGING_LASTWARE = 12,
        LOGGING_GEOJSON = 13,
        LOGGING_FEEDBACK = 14,
        LOGGING_FULLDATA = 15,
        LOGGING_COMMONDATA = 16,
        EXCEPTION_LOGGING = 17,
        ANALYTICS = 18,
        CHMI = 19,
        TPL_RS = 20,
        TPL_RZ = 21,
        TPL_SL = 22,
        TPL_CL = 23,
        TPL_SID = 24,
        TPL_COU = 25,
        TPL_CELL = 26,
        FL_UA = 27,
        FL_PL = 28,
        FL_SL2018 = 29
    }
}
