/*
 * Plain data carriers between OmlNet and its callers. WindowMessage holds the three values of a
 * window message as ints for OmlNet.WndProc. Each Result_ class pairs the state returned by one
 * OML call with, for some calls, an OptionValue holding that call's data. States are cast from the
 * native integer, so a number with no listed member keeps its value without matching any name.
 */
namespace OmlNetWrappers {
    /// <summary>
    /// ウィンドウメッセージ（OmlNet.WndProc に渡す値）
    /// </summary>
    public struct WindowMessage {
        /// <summary>
        /// All three fields are 32-bit ints, so callers narrow pointer-sized values; Program does
        /// this with ToInt32 on WParam and LParam.
        /// </summary>
        public int Msg;
        public int WParam;
        /// <summary>
        /// For a list completion this holds the address of a newline-separated ANSI string, or 0
        /// when there is none; during a receive in the SEND state it is the value passed to
        /// IProgress.Report.
        /// </summary>
        public int LParam;
    }

    /// <summary>OML_Init の結果</summary>
    public class Result_OML_Init { public State_OML_Init State; }

    /// <summary>OML_Deinit の結果</summary>
    public class Result_OML_Deinit { public State_OML_Okng State; }

    /// <summary>OML_Connect の結果</summary>
    public class Result_OML_Connect { public State_OML_Connect State; }

    /// <summary>OML_Disconnect の結果</summary>
    public class Result_OML_Disconnect { public State_OML_Connect State; }

    /// <summary>OML_IsSdAvailable の結果</summary>
    public class Result_OML_IsSdAvailable { public State_OML_Normal State; }

    /// <summary>OML_GetCapacity の結果</summary>
    public class Result_OML_GetCapacity { public State_OML_Normal State; public REF_CAPACITY_T OptionValue; }

    /// <summary>OML_AuthChallenge の結果</summary>
    public class Result_OML_AuthChallenge { public State_OML_AuthChallenge State; }

    /// <summary>OML_AuthChallengeV2 の結果</summary>
    public class Result_OML_AuthChallengeV2 { public State_OML_AuthChallengeV2 State; public REF_DEVICE_ID_T OptionValue; }

    /// <summary>OML_UpdateAuthInfo の結果</summary>
    public class Result_OML_UpdateAuthInfo { public State_OML_Normal State; public REF_AUTH_ID_T OptionValue; }

    /// <summary>OML_SetPath の結果</summary>
    public class Result_OML_SetPath { public State_OML_Normal State; }

    /// <summary>OML_GetList の結果（フォルダ直下のエントリ名）</summary>
    public class Result_OML_GetList { public State_OML_Normal State; public string[] OptionValue; }

    /// <summary>OML_GetCName の結果</summary>
    public class Result_OML_GetCName { public State_OML_Normal State; public REF_CNAME_T OptionValue; }

    /// <summary>OML_Remove の結果</summary>
    public class Result_OML_Remove { public State_OML_Remove State; }

    /// <summary>OML_FormatSd の結果</summary>
    public class Result_OML_FormatSd { public State_OML_Normal State; }

    /// <summary>OML_SetUserId の結果</summary>
    public class Result_OML_SetUserId { public State_OML_Normal State; }

    /// <summary>OML_GetUserId の結果</summary>
    public class Result_OML_GetUserId { public State_OML_Normal State; public REF_USER_ID_T OptionValue; }

    /// <summary>OML_StartContents の結果</summary>
    public class Result_OML_StartContents { public State_OML_Normal State; }

    /// <summary>OML_StartContentsV2 の結果</summary>
    public class Result_OML_StartContentsV2 { public State_OML_Normal State; }

    /// <summary>OML_EndContents の結果</summary>
    public class Result_OML_EndContents { public State_OML_Normal State; }

    /// <summary>OML_Send の結果</summary>
    public class Result_OML_Send { public State_OML_Normal State; }

    /// <summary>OML_Recv の結果</summary>
    public class Result_OML_Recv { public State_OML_Normal State; }

    /// <summary>OML_Abort の結果</summary>
    public class Result_OML_Abort { public State_OML_Okng State; }
}
