/*
 * Wraps a native OML handle so managed callers can start its requests and await their results.
 * Each asynchronous start method copies any string argument into a shared native buffer, stores
 * the caller's TaskCompletionSource in that request's field, and calls the native function with
 * the owner window handle. The reply arrives later as a window message, and WndProc routes it to
 * the matching handler, which builds a result, completes the task and clears the field. Every
 * entry point takes the same lock on this object, so starts, replies and teardown run one at a
 * time. ReleaseNative frees the handle, any open file and the name buffers on disposal or
 * finalization.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using msclr;

namespace OmlNetWrappers
{
public partial class OmlNet : IDisposable
{
/// <summary>
/// Capacity passed to ConvertString for every string copied into m_npSrcFName.
/// </summary>
private static int TEMPORARY_LENGTH = 1024;
private static int LOCK_TIMEOUT = 30000;

/// <summary>
/// Native OML handle used by every call; ReleaseNative deletes it and then sets it to null.
/// </summary>
private unsafe tagOML* m_oOml;

/// <summary>
/// Owner window handle passed to each asynchronous native request shown here; replies come back as
/// the message that WndProc handles.
/// </summary>
private unsafe HWND__* m_nhOwner;

/// <summary>
/// Pending-request fields: each holds the caller's task from its start method until the reply
/// handler completes it, and null means nothing of that kind is pending. WndProc picks a handler by
/// which of these is non-null.
/// </summary>
private TaskCompletionSource<Result_OML_Connect> m_task_OML_Connect;

private TaskCompletionSource<Result_OML_Disconnect> m_task_OML_Disconnect;

private TaskCompletionSource<Result_OML_IsSdAvailable> m_task_OML_IsSdAvailable;

private TaskCompletionSource<Result_OML_GetCapacity> m_task_OML_GetCapacity;

private TaskCompletionSource<Result_OML_AuthChallenge> m_task_OML_AuthChallenge;

private TaskCompletionSource<Result_OML_AuthChallengeV2> m_task_OML_AuthChallengeV2;

private TaskCompletionSource<Result_OML_UpdateAuthInfo> m_task_OML_UpdateAuthInfo;

private TaskCompletionSource<Result_OML_SetPath> m_task_OML_SetPath;

private TaskCompletionSource<Result_OML_GetList> m_task_OML_GetList;

private TaskCompletionSource<Result_OML_GetCName> m_task_OML_GetCName;

private TaskCompletionSource<Result_OML_Remove> m_task_OML_Remove;

private TaskCompletionSource<Result_OML_FormatSd> m_task_OML_FormatSd;

private TaskCompletionSource<Result_OML_SetUserId> m_task_OML_SetUserId;

private TaskCompletionSource<Result_OML_GetUserId> m_task_OML_GetUserId;

private TaskCompletionSource<Result_OML_StartContents> m_task_OML_StartContents;

private TaskCompletionSource<Result_OML_StartContentsV2> m_task_OML_StartContentsV2;

private TaskCompletionSource<Result_OML_EndContents> m_task_OML_EndContents;

private TaskCompletionSource<Result_OML_Send> m_task_OML_Send;

private TaskCompletionSource<Result_OML_Recv> m_task_OML_Recv;

/// <summary>
/// Progress sink for send replies; OML_Send_WndProc reports to it while the state is SEND and sets
/// it to null when the transfer ends.
/// </summary>
private IProgress<int> m_iProgress;

/// <summary>
/// C file used during a send; it is closed and nulled when a send reply carries a state other than
/// SEND, or on release.
/// </summary>
private unsafe _iobuf* m_fp;

/// <summary>
/// Native buffer that receives each string argument through ConvertString; every path-taking
/// request reuses it, so its contents belong to the latest call.
/// </summary>
private unsafe sbyte* m_npSrcFName;

private unsafe sbyte* m_npDestFName;

private unsafe sbyte* m_npMdsrKey;

/// <summary>
/// Releases the same native resources as Dispose, through ReleaseNative.
/// </summary>
private void DisposeManaged()
{
  this.ReleaseNative();
}

/// <summary>
/// Frees native state in a fixed order and nulls each pointer after freeing it, so no field keeps
/// pointing at freed memory.
/// </summary>
private unsafe void ReleaseNative()
{
  OmlApi.delete(this.m_oOml, 50593U);
  this.m_oOml = null;
  // The file is closed only when one is open; the other pointers go to delete without a check.
  if (this.m_fp != null)
  {
    OmlApi.fclose(this.m_fp);
    this.m_fp = null;
  }
  OmlApi.delete(this.m_npSrcFName, 1U);
  this.m_npSrcFName = null;
  OmlApi.delete(this.m_npDestFName, 1U);
  this.m_npDestFName = null;
  OmlApi.delete(this.m_npMdsrKey, 1U);
  this.m_npMdsrKey = null;
}

/// <summary>
/// Only one message id is handled, and any other message returns at once.
/// </summary>
public void WndProc(WindowMessage m)
{
  if (m.Msg != 32868)
    return;
  // Dispatches to the first pending task in this fixed order. Routing relies on one outstanding
  // request: if Connect and GetCapacity were both pending, a reply for either would go to
  // OML_Connect_WndProc.
  if (this.m_task_OML_Connect != null)
    this.OML_Connect_WndProc(m);
  else if (this.m_task_OML_Disconnect != null)
    this.OML_Disconnect_WndProc(m);
  else if (this.m_task_OML_IsSdAvailable != null)
    this.OML_IsSdAvailable_WndProc(m);
  else if (this.m_task_OML_GetCapacity != null)
    this.OML_GetCapacity_WndProc(m);
  else if (this.m_task_OML_AuthChallenge != null)
    this.OML_AuthChallenge_WndProc(m);
  else if (this.m_task_OML_AuthChallengeV2 != null)
    this.OML_AuthChallengeV2_WndProc(m);
  else if (this.m_task_OML_UpdateAuthInfo != null)
    this.OML_UpdateAuthInfo_WndProc(m);
  else if (this.m_task_OML_SetPath != null)
    this.OML_SetPath_WndProc(m);
  else if (this.m_task_OML_GetList != null)
    this.OML_GetList_WndProc(m);
  else if (this.m_task_OML_GetCName != null)
    this.OML_GetCName_WndProc(m);
  else if (this.m_task_OML_Remove != null)
    this.OML_Remove_WndProc(m);
  else if (this.m_task_OML_FormatSd != null)
    this.OML_FormatSd_WndProc(m);
  else if (this.m_task_OML_SetUserId != null)
    this.OML_SetUserId_WndProc(m);
  else if (this.m_task_OML_GetUserId != null)
    this.OML_GetUserId_WndProc(m);
  else if (this.m_task_OML_StartContents != null)
    this.OML_StartContents_WndProc(m);
  else if (this.m_task_OML_StartContentsV2 != null)
    this.OML_StartContentsV2_WndProc(m);
  else if (this.m_task_OML_EndContents != null)
    this.OML_EndContents_WndProc(m);
  else if (this.m_task_OML_Send != null)
    this.OML_Send_WndProc(m);
  else if (this.m_task_OML_Recv != null)
    this.OML_Recv_WndProc(m);
}

/// <summary>
/// Synchronous call: the native return value is cast straight to State_OML_Okng, with no task or
/// window message involved.
/// </summary>
public unsafe Result_OML_Deinit OML_Deinit()
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
    return new Result_OML_Deinit() { State = (State_OML_Okng) OmlApi.OML_Deinit(this.m_oOml) };
}

/// <summary>
/// Starts a connect and returns whether the native library accepted it; the awaited result arrives
/// later through WndProc.
/// </summary>
public unsafe bool OML_Connect(TaskCompletionSource<Result_OML_Connect> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    // Stored before the native call, so the field is already set whenever the reply is dispatched.
    this.m_task_OML_Connect = task;
    // True means only that the native library accepted the request; the outcome comes later
    // through WndProc. On false the task is dropped again, so no later result is routed to it.
    accepted = OmlApi.OML_Connect(this.m_oOml, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_Connect = null;
  }
  return accepted;
}

/// <summary>
/// Completes the pending connect task with the state carried in WParam, then clears the field so
/// WndProc stops routing here.
/// </summary>
private void OML_Connect_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    Result_OML_Connect resultOmlConnect = new Result_OML_Connect();
    resultOmlConnect.State = (State_OML_Connect) m.WParam;
    this.m_task_OML_Connect.SetResult(resultOmlConnect);
    this.m_task_OML_Connect = null;
  }
}

/// <summary>
/// Same accept-or-drop pattern as OML_Connect, for a disconnect.
/// </summary>
public unsafe bool OML_Disconnect(TaskCompletionSource<Result_OML_Disconnect> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    this.m_task_OML_Disconnect = task;
    accepted = OmlApi.OML_Disconnect(this.m_oOml, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_Disconnect = null;
  }
  return accepted;
}

private void OML_Disconnect_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    Result_OML_Disconnect resultOmlDisconnect = new Result_OML_Disconnect();
    // Disconnect replies are read with the connect state enum.
    resultOmlDisconnect.State = (State_OML_Connect) m.WParam;
    this.m_task_OML_Disconnect.SetResult(resultOmlDisconnect);
    this.m_task_OML_Disconnect = null;
  }
}

/// <summary>
/// Asks whether the card is available, using the same accept-or-drop pattern.
/// </summary>
public unsafe bool OML_IsSdAvailable(TaskCompletionSource<Result_OML_IsSdAvailable> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    this.m_task_OML_IsSdAvailable = task;
    accepted = OmlApi.OML_IsSdAvailable(this.m_oOml, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_IsSdAvailable = null;
  }
  return accepted;
}

private void OML_IsSdAvailable_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    Result_OML_IsSdAvailable resultOmlIsSdAvailable = new Result_OML_IsSdAvailable();
    resultOmlIsSdAvailable.State = (State_OML_Normal) m.WParam;
    this.m_task_OML_IsSdAvailable.SetResult(resultOmlIsSdAvailable);
    this.m_task_OML_IsSdAvailable = null;
  }
}

/// <summary>
/// npMedia is copied into m_npSrcFName, capped by TEMPORARY_LENGTH, before the native call reads
/// that buffer.
/// </summary>
public unsafe bool OML_GetCapacity(string npMedia, TaskCompletionSource<Result_OML_GetCapacity> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    OmlApi.ConvertString(npMedia, this.m_npSrcFName, (uint) OmlNet.TEMPORARY_LENGTH);
    this.m_task_OML_GetCapacity = task;
    // The request counts as accepted only when the native call returns exactly 1; any other value
    // is a refusal.
    accepted = OmlApi.OML_GetCapacity(this.m_oOml, this.m_npSrcFName, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_GetCapacity = null;
  }
  return accepted;
}

/// <summary>
/// The reply's LParam points to a native capacity structure, which is wrapped in REF_CAPACITY_T.
/// </summary>
private unsafe void OML_GetCapacity_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    tagCAPACITY_T* lParam = (tagCAPACITY_T*) m.LParam;
    Result_OML_GetCapacity resultOmlGetCapacity = new Result_OML_GetCapacity();
    resultOmlGetCapacity.State = (State_OML_Normal) m.WParam;
    // A null LParam leaves OptionValue unset, so the caller gets the state alone.
    if (lParam != null)
      resultOmlGetCapacity.OptionValue = new REF_CAPACITY_T(lParam);
    this.m_task_OML_GetCapacity.SetResult(resultOmlGetCapacity);
    this.m_task_OML_GetCapacity = null;
  }
}

/// <summary>
/// Completes the pending challenge task with the WParam state only; LParam is not read.
/// </summary>
private void OML_AuthChallenge_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    Result_OML_AuthChallenge resultOmlAuthChallenge = new Result_OML_AuthChallenge();
    resultOmlAuthChallenge.State = (State_OML_AuthChallenge) m.WParam;
    this.m_task_OML_AuthChallenge.SetResult(resultOmlAuthChallenge);
    this.m_task_OML_AuthChallenge = null;
  }
}

/// <summary>
/// Follows the OML_GetCapacity pattern, with npMedia in the shared buffer.
/// </summary>
public unsafe bool OML_AuthChallengeV2(string npMedia, TaskCompletionSource<Result_OML_AuthChallengeV2> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    OmlApi.ConvertString(npMedia, this.m_npSrcFName, (uint) OmlNet.TEMPORARY_LENGTH);
    this.m_task_OML_AuthChallengeV2 = task;
    accepted = OmlApi.OML_AuthChallengeV2(this.m_oOml, this.m_npSrcFName, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_AuthChallengeV2 = null;
  }
  return accepted;
}

/// <summary>
/// LParam is wrapped as REF_DEVICE_ID_T without a null check, unlike the capacity reply.
/// </summary>
private unsafe void OML_AuthChallengeV2_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    tagDEVICE_ID_T* lParam = (tagDEVICE_ID_T*) m.LParam;
    Result_OML_AuthChallengeV2 resultOmlAuthChallengeV2 = new Result_OML_AuthChallengeV2();
    resultOmlAuthChallengeV2.State = (State_OML_AuthChallengeV2) m.WParam;
    resultOmlAuthChallengeV2.OptionValue = new REF_DEVICE_ID_T(lParam);
    this.m_task_OML_AuthChallengeV2.SetResult(resultOmlAuthChallengeV2);
    this.m_task_OML_AuthChallengeV2 = null;
  }
}

/// <summary>
/// Completes the update task with WParam as its state and LParam wrapped as REF_AUTH_ID_T.
/// </summary>
private unsafe void OML_UpdateAuthInfo_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    tagAUTH_ID_T* lParam = (tagAUTH_ID_T*) m.LParam;
    Result_OML_UpdateAuthInfo resultOmlUpdateAuthInfo = new Result_OML_UpdateAuthInfo();
    resultOmlUpdateAuthInfo.State = (State_OML_Normal) m.WParam;
    resultOmlUpdateAuthInfo.OptionValue = new REF_AUTH_ID_T(lParam);
    this.m_task_OML_UpdateAuthInfo.SetResult(resultOmlUpdateAuthInfo);
    this.m_task_OML_UpdateAuthInfo = null;
  }
}

/// <summary>
/// nIsNoCreate is passed to the native call as 1 or 0.
/// </summary>
public unsafe bool OML_SetPath(string npFullPath, bool nIsNoCreate, TaskCompletionSource<Result_OML_SetPath> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    OmlApi.ConvertString(npFullPath, this.m_npSrcFName, (uint) OmlNet.TEMPORARY_LENGTH);
    this.m_task_OML_SetPath = task;
    accepted = OmlApi.OML_SetPath(this.m_oOml, this.m_npSrcFName, nIsNoCreate ? 1 : 0, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_SetPath = null;
  }
  return accepted;
}

/// <summary>
/// Completes the set-path task with the state from WParam.
/// </summary>
private void OML_SetPath_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    Result_OML_SetPath resultOmlSetPath = new Result_OML_SetPath();
    resultOmlSetPath.State = (State_OML_Normal) m.WParam;
    this.m_task_OML_SetPath.SetResult(resultOmlSetPath);
    this.m_task_OML_SetPath = null;
  }
}

/// <summary>
/// Copies npFullPath into the shared buffer and requests its CName; the reply carries a tagCNAME_T
/// pointer in LParam.
/// </summary>
public unsafe bool OML_GetCName(string npFullPath, TaskCompletionSource<Result_OML_GetCName> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    OmlApi.ConvertString(npFullPath, this.m_npSrcFName, (uint) OmlNet.TEMPORARY_LENGTH);
    this.m_task_OML_GetCName = task;
    accepted = OmlApi.OML_GetCName(this.m_oOml, this.m_npSrcFName, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_GetCName = null;
  }
  return accepted;
}

private unsafe void OML_GetCName_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    tagCNAME_T* lParam = (tagCNAME_T*) m.LParam;
    Result_OML_GetCName resultOmlGetCname = new Result_OML_GetCName();
    resultOmlGetCname.State = (State_OML_Normal) m.WParam;
    resultOmlGetCname.OptionValue = new REF_CNAME_T(lParam);
    this.m_task_OML_GetCName.SetResult(resultOmlGetCname);
    this.m_task_OML_GetCName = null;
  }
}

/// <summary>
/// npEntry goes through the shared buffer like every other path argument.
/// </summary>
public unsafe bool OML_Remove(string npEntry, TaskCompletionSource<Result_OML_Remove> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    OmlApi.ConvertString(npEntry, this.m_npSrcFName, (uint) OmlNet.TEMPORARY_LENGTH);
    this.m_task_OML_Remove = task;
    accepted = OmlApi.OML_Remove(this.m_oOml, this.m_npSrcFName, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_Remove = null;
  }
  return accepted;
}

private void OML_Remove_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    Result_OML_Remove resultOmlRemove = new Result_OML_Remove();
    // Remove replies use their own state enum.
    resultOmlRemove.State = (State_OML_Remove) m.WParam;
    this.m_task_OML_Remove.SetResult(resultOmlRemove);
    this.m_task_OML_Remove = null;
  }
}

/// <summary>
/// Takes no argument beyond the task; same accept-or-drop pattern.
/// </summary>
public unsafe bool OML_FormatSd(TaskCompletionSource<Result_OML_FormatSd> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    this.m_task_OML_FormatSd = task;
    accepted = OmlApi.OML_FormatSd(this.m_oOml, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_FormatSd = null;
  }
  return accepted;
}

/// <summary>
/// Completes the format task with the state from WParam.
/// </summary>
private void OML_FormatSd_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    Result_OML_FormatSd resultOmlFormatSd = new Result_OML_FormatSd();
    resultOmlFormatSd.State = (State_OML_Normal) m.WParam;
    this.m_task_OML_FormatSd.SetResult(resultOmlFormatSd);
    this.m_task_OML_FormatSd = null;
  }
}

/// <summary>
/// Completes the set-user-id task with the state from WParam; no payload is read.
/// </summary>
private void OML_SetUserId_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    Result_OML_SetUserId resultOmlSetUserId = new Result_OML_SetUserId();
    resultOmlSetUserId.State = (State_OML_Normal) m.WParam;
    this.m_task_OML_SetUserId.SetResult(resultOmlSetUserId);
    this.m_task_OML_SetUserId = null;
  }
}

/// <summary>
/// Starts a user-id read; the reply's LParam is later wrapped as REF_USER_ID_T.
/// </summary>
public unsafe bool OML_GetUserId(TaskCompletionSource<Result_OML_GetUserId> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    this.m_task_OML_GetUserId = task;
    accepted = OmlApi.OML_GetUserId(this.m_oOml, this.m_nhOwner) == 1;
    if (!accepted)
      this.m_task_OML_GetUserId = null;
  }
  return accepted;
}

private unsafe void OML_GetUserId_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    tagUSER_ID_T* lParam = (tagUSER_ID_T*) m.LParam;
    Result_OML_GetUserId resultOmlGetUserId = new Result_OML_GetUserId();
    resultOmlGetUserId.State = (State_OML_Normal) m.WParam;
    resultOmlGetUserId.OptionValue = new REF_USER_ID_T(lParam);
    this.m_task_OML_GetUserId.SetResult(resultOmlGetUserId);
    this.m_task_OML_GetUserId = null;
  }
}

/// <summary>
/// Completes the start-contents task with the state from WParam.
/// </summary>
private void OML_StartContents_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    Result_OML_StartContents resultOmlStartContents = new Result_OML_StartContents();
    resultOmlStartContents.State = (State_OML_Normal) m.WParam;
    this.m_task_OML_StartContents.SetResult(resultOmlStartContents);
    this.m_task_OML_StartContents = null;
  }
}

/// <summary>
/// Same as OML_StartContents_WndProc, for the V2 task.
/// </summary>
private void OML_StartContentsV2_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    Result_OML_StartContentsV2 resultOmlStartContentsV2 = new Result_OML_StartContentsV2();
    resultOmlStartContentsV2.State = (State_OML_Normal) m.WParam;
    this.m_task_OML_StartContentsV2.SetResult(resultOmlStartContentsV2);
    this.m_task_OML_StartContentsV2 = null;
  }
}

/// <summary>
/// nAsCancel becomes 1 or 0 and is passed after the owner handle, unlike the other requests here,
/// where the handle comes last.
/// </summary>
public unsafe bool OML_EndContents(bool nAsCancel, TaskCompletionSource<Result_OML_EndContents> task)
{
  bool accepted;
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    this.m_task_OML_EndContents = task;
    accepted = OmlApi.OML_EndContents(this.m_oOml, this.m_nhOwner, nAsCancel ? 1 : 0) == 1;
    if (!accepted)
      this.m_task_OML_EndContents = null;
  }
  return accepted;
}

/// <summary>
/// Completes the end-contents task with the state from WParam.
/// </summary>
private void OML_EndContents_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    Result_OML_EndContents resultOmlEndContents = new Result_OML_EndContents();
    resultOmlEndContents.State = (State_OML_Normal) m.WParam;
    this.m_task_OML_EndContents.SetResult(resultOmlEndContents);
    this.m_task_OML_EndContents = null;
  }
}

/// <summary>
/// Handles every reply while a send is pending. State SEND is an in-progress step whose LParam is
/// reported as progress, and any other state ends the transfer. For example, three SEND messages
/// report three progress values, then a final state closes m_fp, completes the task and drops the
/// progress sink.
/// </summary>
private unsafe void OML_Send_WndProc(WindowMessage m)
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
  {
    Result_OML_Send resultOmlSend = new Result_OML_Send();
    resultOmlSend.State = (State_OML_Normal) m.WParam;
    if (resultOmlSend.State != State_OML_Normal.SEND)
    {
      // The file is closed before the task completes, so it is already shut when awaiting code
      // resumes.
      OmlApi.fclose(this.m_fp);
      this.m_fp = null;
      this.m_task_OML_Send.SetResult(resultOmlSend);
      this.m_task_OML_Send = null;
      this.m_iProgress = null;
    }
    else
      this.m_iProgress.Report(m.LParam);
  }
}

/// <summary>
/// Synchronous like OML_Deinit: the native result is cast to State_OML_Okng.
/// </summary>
public unsafe Result_OML_Abort OML_Abort()
{
  using (new @lock(this, OmlNet.LOCK_TIMEOUT))
    return new Result_OML_Abort() { State = (State_OML_Okng) OmlApi.OML_Abort(this.m_oOml) };
}

/// <summary>
/// The disposing flag is ignored, so native resources are released on both the Dispose path and the
/// finalizer path.
/// </summary>
[HandleProcessCorruptedStateExceptions]
protected virtual void Dispose(bool disposing)
{
  this.ReleaseNative();
}

public void Dispose()
{
  // SuppressFinalize after the release keeps the finalizer from running ReleaseNative a second
  // time.
  this.Dispose(true);
  GC.SuppressFinalize(this);
}

/// <summary>
/// Runs only when Dispose was not called first.
/// </summary>
~OmlNet()
{
  this.Dispose(false);
}
}
}
