/*
 * Drives the native OML library through one native object and through asynchronous requests that
 * window messages complete. The constructor allocates that object and three text buffers, and
 * OML_Init copies its settings into stack structs and returns a state at once. Each other request
 * converts its arguments, stores its TaskCompletionSource in a field for that operation and passes
 * the owner window. A native return of 1 means accepted; anything else clears the field and
 * returns false. The matching _WndProc handler then builds the result from WParam and LParam,
 * completes the task and clears the field.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using msclr;

namespace OmlNetWrappers
{
public partial class OmlNet
{
/// <summary>
/// ネイティブのOMLオブジェクトと文字列バッファを確保する。完了通知は owner のウィンドウに届く。
/// </summary>
public unsafe OmlNet(IntPtr owner)
{
  this.m_nhOwner = (HWND__*) owner.ToPointer();
  // Allocated once here and passed to every request, so all requests on this instance share one
  // native object.
  this.m_oOml = (tagOML*) OmlApi.@new(50593U);
  // m_npSrcFName is shared: AuthChallenge, UpdateAuthInfo, GetList, StartContents, StartContentsV2
  // and Recv all overwrite it, so a new request replaces the text an earlier one passed.
  this.m_npSrcFName = (sbyte*) OmlApi.@new((uint) OmlNet.TEMPORARY_LENGTH);
  this.m_npDestFName = (sbyte*) OmlApi.@new((uint) OmlNet.TEMPORARY_LENGTH);
  this.m_npMdsrKey = (sbyte*) OmlApi.@new((uint) OmlNet.TEMPORARY_LENGTH);
}

public unsafe Result_OML_Init OML_Init(REF_OML_TIMEOUTS_T npTimeouts, REF_OML_RETRY_T npRetry)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    tagOML_TIMEOUTS_T timeouts;
    tagOML_RETRY_T retry;
    // Both structs live on this method's stack and exist only until it returns; the settings
    // objects must be non-null or CopyTo throws NullReferenceException.
    npTimeouts.CopyTo(&timeouts);
    npRetry.CopyTo(&retry);
    return new Result_OML_Init() { State = (State_OML_Init) OmlApi.OML_Init(this.m_oOml, &timeouts, &retry) };
  }
}

public unsafe bool OML_AuthChallenge(string npMedia, REF_AUTH_ID_T npAuthId, TaskCompletionSource<Result_OML_AuthChallenge> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    tagAUTH_ID_T authId;
    npAuthId.CopyTo(&authId);
    OmlApi.ConvertString(npMedia, this.m_npSrcFName, (uint) OmlNet.TEMPORARY_LENGTH);
    // Stored before the native call so the completion handler finds it; on refusal it is cleared,
    // because the caller then has a false return and nothing will complete this task.
    this.m_task_OML_AuthChallenge = task;
    // Only a return of exactly 1 counts as accepted; 0 or any other number is treated as refusal.
    accepted = OmlApi.OML_AuthChallenge(this.m_oOml, this.m_npSrcFName, &authId, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_AuthChallenge = null;
  }
  return accepted;
}

public unsafe bool OML_UpdateAuthInfo(string npMedia, REF_AUTH_REG_T npAuthReg, TaskCompletionSource<Result_OML_UpdateAuthInfo> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    tagAUTH_REG_T authReg;
    npAuthReg.CopyTo(&authReg);
    OmlApi.ConvertString(npMedia, this.m_npSrcFName, (uint) OmlNet.TEMPORARY_LENGTH);
    this.m_task_OML_UpdateAuthInfo = task;
    accepted = OmlApi.OML_UpdateAuthInfo(this.m_oOml, this.m_npSrcFName, &authReg, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_UpdateAuthInfo = null;
  }
  return accepted;
}

public unsafe bool OML_GetList(string npFullPath, TaskCompletionSource<Result_OML_GetList> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    OmlApi.ConvertString(npFullPath, this.m_npSrcFName, (uint) OmlNet.TEMPORARY_LENGTH);
    this.m_task_OML_GetList = task;
    accepted = OmlApi.OML_GetList(this.m_oOml, this.m_npSrcFName, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_GetList = null;
  }
  return accepted;
}

private void OML_GetList_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    // LParam は改行区切りのエントリ名（0なら一覧なし）
    Result_OML_GetList resultOmlGetList = new Result_OML_GetList();
    // WParam is the state, and a non-zero LParam is read as a zero-terminated ANSI string; text a,
    // newline, b, newline splits into a and b because empty entries are dropped, and with LParam 0
    // OptionValue stays null.
    resultOmlGetList.State = (State_OML_Normal) m.WParam;
    if (m.LParam != 0)
      resultOmlGetList.OptionValue = Marshal.PtrToStringAnsi(new IntPtr(m.LParam)).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    // A GetList request must be pending here; if the field is already null, this line throws
    // NullReferenceException.
    this.m_task_OML_GetList.SetResult(resultOmlGetList);
    this.m_task_OML_GetList = null;
  }
}

public unsafe bool OML_SetUserId(REF_USER_ID_T npNewUserId, TaskCompletionSource<Result_OML_SetUserId> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    tagUSER_ID_T userId;
    npNewUserId.CopyTo(&userId);
    this.m_task_OML_SetUserId = task;
    accepted = OmlApi.OML_SetUserId(this.m_oOml, &userId, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_SetUserId = null;
  }
  return accepted;
}

public unsafe bool OML_StartContents(string npFullPath, REF_CNAME_T npCName, REF_XORSEED_T npXorSeed, TaskCompletionSource<Result_OML_StartContents> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    tagCNAME_T cname;
    tagXORSEED_T xorSeed;
    npCName.CopyTo(&cname);
    npXorSeed.CopyTo(&xorSeed);
    OmlApi.ConvertString(npFullPath, this.m_npSrcFName, (uint) OmlNet.TEMPORARY_LENGTH);
    this.m_task_OML_StartContents = task;
    accepted = OmlApi.OML_StartContents(this.m_oOml, this.m_npSrcFName, &cname, &xorSeed, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_StartContents = null;
  }
  return accepted;
}

public unsafe bool OML_StartContentsV2(string npFullPath, REF_CNAME_V2_T npCName, REF_XORSEED_T npXorSeed, bool enabledCname, bool isXorEncrypt, TaskCompletionSource<Result_OML_StartContentsV2> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    tagCNAME_V2_T cname;
    tagXORSEED_T xorSeed;
    npCName.CopyTo(&cname);
    npXorSeed.CopyTo(&xorSeed);
    OmlApi.ConvertString(npFullPath, this.m_npSrcFName, (uint) OmlNet.TEMPORARY_LENGTH);
    this.m_task_OML_StartContentsV2 = task;
    // The two flags reach the native call as 1 for true and 0 for false.
    accepted = OmlApi.OML_StartContentsV2(this.m_oOml, this.m_npSrcFName, &cname, &xorSeed, enabledCname ? 1 : 0, isXorEncrypt ? 1 : 0, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_StartContentsV2 = null;
  }
  return accepted;
}

public unsafe bool OML_Send(string npSrcFileName, string npMdsrKey, bool nIsMdsrNew, bool nIsXorEncrypt, string npDestFName, TaskCompletionSource<Result_OML_Send> task, IProgress<int> iProgress)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    // 送信元ファイルを開けないときは要求しない（タスクも保持しない）
    _iobuf* fp = OmlApi.fopen(npSrcFileName, "rb");
    if (fp == null)
      return false;
    // On acceptance the file stays open in m_fp after this method returns; it is closed here only
    // when the request is refused.
    this.m_fp = fp;
    OmlApi.ConvertString(npMdsrKey, this.m_npMdsrKey, (uint) OmlNet.TEMPORARY_LENGTH);
    OmlApi.ConvertString(npDestFName, this.m_npDestFName, (uint) OmlNet.TEMPORARY_LENGTH);
    this.m_task_OML_Send = task;
    // m_iProgress is one field shared with OML_Recv, so a later Send or Recv replaces the reporter
    // of an earlier one.
    this.m_iProgress = iProgress;
    accepted = OmlApi.OML_Send(this.m_oOml, this.m_fp, this.m_npMdsrKey, nIsMdsrNew ? 1 : 0, nIsXorEncrypt ? 1 : 0, this.m_npDestFName, this.m_nhOwner) == 1;
    if (!accepted)
    {
      OmlApi.fclose(this.m_fp);
      this.m_fp = null;
      this.m_task_OML_Send = null;
    }
  }
  return accepted;
}

public unsafe bool OML_Recv(string npSrcFName, TaskCompletionSource<Result_OML_Recv> task, IProgress<int> iProgress)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    OmlApi.ConvertString(npSrcFName, this.m_npSrcFName, (uint) OmlNet.TEMPORARY_LENGTH);
    this.m_task_OML_Recv = task;
    this.m_iProgress = iProgress;
    accepted = OmlApi.OML_Recv(this.m_oOml, this.m_npSrcFName, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_Recv = null;
  }
  return accepted;
}

private void OML_Recv_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    Result_OML_Recv resultOmlRecv = new Result_OML_Recv();
    // Example: WParam 120 with LParam 40 calls Report(40) and leaves the task pending; a later
    // WParam 0 completes it with REF_OMLE_OK and clears the reporter.
    resultOmlRecv.State = (State_OML_Normal) m.WParam;
    // SEND の間は進捗のみ通知し、それ以外の状態で受信を終える
    if (resultOmlRecv.State != State_OML_Normal.SEND)
    {
      this.m_task_OML_Recv.SetResult(resultOmlRecv);
      this.m_task_OML_Recv = null;
      this.m_iProgress = null;
    }
    else
      this.m_iProgress?.Report(m.LParam);
  }
}
}
}
