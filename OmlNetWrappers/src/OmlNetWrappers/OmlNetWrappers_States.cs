/*
 * Defines integer-backed enums of result codes, one enum per kind of operation. A name shared
 * between enums always has the same number, and 0 is OK in every enum, so an integer result can be
 * cast to whichever enum fits the call.
 */
namespace OmlNetWrappers {
    public enum State_OML_AuthChallenge : int {
        REF_OMLE_OK = 0,
        REF_OMLE_NG = 20,
        REF_OMLE_NOAUTHINFO = 30,
        REF_OMLE_SDFORMATERR = 40,
        REF_OMLE_SDPROTECTED = 50,
        REF_OMLE_ABORTED = 70,
        REF_OMLE_TIMEDOUT = 80,
    }

    /// <summary>
    /// Every member of State_OML_AuthChallenge appears here with the same number, and 90, 100 and
    /// 110 are added.
    /// </summary>
    public enum State_OML_AuthChallengeV2 : int {
        REF_OMLE_OK = 0,
        REF_OMLE_NG = 20,
        REF_OMLE_NOAUTHINFO = 30,
        REF_OMLE_SDFORMATERR = 40,
        REF_OMLE_SDPROTECTED = 50,
        REF_OMLE_ABORTED = 70,
        REF_OMLE_TIMEDOUT = 80,
        REF_OMLE_FORBIDDEN = 90,
        OML_E_AUTH_REG_CHECKSUM = 100,
        OML_E_AUTH_REGISTRATION = 110,
    }

    public enum State_OML_Connect : int {
        REF_OMLE_OK = 0,
        REF_OMLE_NG = 20,
        REF_OMLE_TIMEDOUT = 80,
    }

    public enum State_OML_Init : int {
        REF_OMLE_OK = 0,
        REF_OMLE_NG = 20,
        REF_OMLE_PVSEARCH = 60,
    }

    public enum State_OML_Normal : int {
        REF_OMLE_OK = 0,
        REF_OMLE_NG = 20,
        REF_OMLE_ABORTED = 70,
        REF_OMLE_TIMEDOUT = 80,
        OML_E_AUTH_REGISTRATION = 110,
        /// <summary>
        /// SEND (120) appears only in this enum.
        /// </summary>
        SEND = 120,
    }

    public enum State_OML_Okng : int {
        REF_OMLE_OK = 0,
        REF_OMLE_NG = 20,
    }

    public enum State_OML_Remove : int {
        REF_OMLE_OK = 0,
        REF_OMLE_NG = 20,
        /// <summary>
        /// NOTFOUND is 91 and is declared before 70; declaration order does not change the explicit
        /// values.
        /// </summary>
        REF_OMLE_NOTFOUND = 91,
        REF_OMLE_ABORTED = 70,
        REF_OMLE_TIMEDOUT = 80,
    }
}
