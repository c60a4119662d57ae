/*
 * Turns a callback-based device library into awaitable calls that run one at a time. Each
 * operation creates a TaskCompletionSource, hands it to the wrapped OmlNet object and awaits it;
 * that source is completed from the owner window's messages forwarded through WndProc. Two flags
 * enforce the call order: OML_Init, then OML_ConnectAsync, then any device operation, then
 * OML_DisconnectAsync and OML_Deinit. A lock shared by every instance is held from the start of an
 * async operation until its result arrives, and OML_Abort runs outside that lock.
 */
using System.Threading.Tasks;
using System;
using System.Windows.Forms;
using TorveTia.Utility;
using OmlNetWrappers;

namespace TorveTia.UsbIF
{
/// <summary>
/// Owns one OmlNet wrapper and releases it in Dispose.
/// </summary>
class OmlNetAsync:System.IDisposable{private
OmlNet omlNet;
/// <summary>
/// Set only when OML_Init reports OK, and cleared by OML_Deinit; connect and disconnect check it.
/// </summary>
private bool IsInit;
/// <summary>
/// Every device operation and OML_Abort check only this flag. Deinit clears it together with
/// IsInit, so a true value also means the link is initialized.
/// </summary>
private bool IsConnected;public OmlNetAsync(nint hnOwner)
{
// The owner handle is handed to the wrapper unchanged; this class never uses it again.
omlNet=new OmlNet(hnOwner);}
public void WndProc(ref Message m)
{
// Completions from the library arrive through window messages, so the owner form must forward its
// messages here or the pending awaits never finish. The pointer-sized parameters are cut to their low
// 32 bits, so another message's pointer above that range does not throw.
omlNet?.WndProc(new WindowMessage{Msg=m.Msg,LParam=(int)m.LParam.ToInt64(),WParam=(int)m.WParam.ToInt64()});
}public Result_OML_Init OML_Init(REF_OML_TIMEOUTS_T npTimeouts,REF_OML_RETRY_T npRetry)
{
// Init is synchronous and does not take the async lock, so it should not run while an async
// operation is pending.
var res=omlNet.OML_Init(npTimeouts,npRetry);
// Any state other than OK leaves IsInit false, so a later connect returns NG without calling the
// library.
if(res.State==State_OML_Init.REF_OMLE_OK){IsInit=true;}
return res;
}public Result_OML_Deinit OML_Deinit()
{
// Deinit before Init, or a second Deinit, is a no-op that reports OK and does not call the
// library.
if(!IsInit){return new Result_OML_Deinit{State=State_OML_Okng.REF_OMLE_OK};}
var res=omlNet.OML_Deinit();
// Both flags are cleared even if the library reports failure, so device calls are refused until the
// link is initialized and connected again.
IsInit=false;
IsConnected=false;
return res;
}private static readonly AsyncLock _asyncLock=new AsyncLock();
public async Task<Result_OML_Connect>OML_ConnectAsync()
{
// The disposable from LockAsync is held until the awaited result comes back. An operation whose
// completion never arrives keeps every later operation waiting.
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{if(!IsInit){return new Result_OML_Connect{State=State_OML_Connect.REF_OMLE_NG};}
// A new source is created for each call, so results from different operations cannot be mixed up.
var tcs=new TaskCompletionSource<Result_OML_Connect>();
// A false return means the library did not start the operation. The method returns NG at once and
// never awaits the source.
if(!omlNet.OML_Connect(tcs)){return new Result_OML_Connect{State=State_OML_Connect.REF_OMLE_NG};}
// The continuation is not posted back to the caller's context. Code after this point must not
// assume the UI thread.
var res=await tcs.Task.ConfigureAwait(false);
// Only an OK result marks the link connected. Any other state leaves device operations returning
// NG.
if(res.State==State_OML_Connect.REF_OMLE_OK){IsConnected=true;}
return res;
}}public async Task<Result_OML_Disconnect>OML_DisconnectAsync()
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
// Example: after Deinit, IsInit is false, so this returns NG even though IsConnected was also
// cleared.
if(!IsInit){return new Result_OML_Disconnect{State=State_OML_Connect.REF_OMLE_NG};}
// Disconnecting when not connected reports OK without calling the library, so repeated disconnects
// are harmless.
if(!IsConnected){return new Result_OML_Disconnect{State=State_OML_Connect.REF_OMLE_OK};}
var tcs=new TaskCompletionSource<Result_OML_Disconnect>();
if(!omlNet.OML_Disconnect(tcs)){return new Result_OML_Disconnect{State=State_OML_Connect.REF_OMLE_NG};}
var res=await tcs.Task.ConfigureAwait(false);
// The flag is cleared whatever state the library reports, so device operations are refused until a
// new connect succeeds.
IsConnected=false;
return res;
}}public async Task<Result_OML_IsSdAvailable>OML_IsSdAvailableAsync()
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
// The connection check runs inside the lock. A disconnect that finishes while this call waits for
// the lock is therefore seen here.
if(!IsConnected){return new Result_OML_IsSdAvailable{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_IsSdAvailable>();
if(!omlNet.OML_IsSdAvailable(tcs)){return new Result_OML_IsSdAvailable{State=State_OML_Normal.REF_OMLE_NG};}
// The library's result is returned as is; this class adds no interpretation of its state.
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_GetCapacity>OML_GetCapacityAsync(string npMedia)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_GetCapacity{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_GetCapacity>();
// The media string is passed through unchecked; validating it is left to the library.
if(!omlNet.OML_GetCapacity(npMedia,tcs)){return new Result_OML_GetCapacity{State=State_OML_Normal.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_AuthChallenge>OML_AuthChallengeAsync(string npMedia,REF_AUTH_ID_T npAuthId)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_AuthChallenge{State=State_OML_AuthChallenge.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_AuthChallenge>();
if(!omlNet.OML_AuthChallenge(npMedia,npAuthId,tcs)){return new Result_OML_AuthChallenge{State=State_OML_AuthChallenge.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_AuthChallengeV2>OML_AuthChallengeV2Async(string npMedia)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_AuthChallengeV2{State=State_OML_AuthChallengeV2.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_AuthChallengeV2>();
if(!omlNet.OML_AuthChallengeV2(npMedia,tcs)){return new Result_OML_AuthChallengeV2{State=State_OML_AuthChallengeV2.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_UpdateAuthInfo>OML_UpdateAuthInfoAsync(string npMedia,REF_AUTH_REG_T npAuthReg)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_UpdateAuthInfo{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_UpdateAuthInfo>();
if(!omlNet.OML_UpdateAuthInfo(npMedia,npAuthReg,tcs)){return new Result_OML_UpdateAuthInfo{State=State_OML_Normal.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_SetPath>OML_SetPathAsync(string npFullPath,bool nIsNoCreate)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_SetPath{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_SetPath>();
if(!omlNet.OML_SetPath(npFullPath,nIsNoCreate,tcs)){return new Result_OML_SetPath{State=State_OML_Normal.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_GetList>OML_GetListAsync(string npFullPath)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_GetList{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_GetList>();
if(!omlNet.OML_GetList(npFullPath,tcs)){return new Result_OML_GetList{State=State_OML_Normal.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_GetCName>OML_GetCNameAsync(string npFullPath)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_GetCName{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_GetCName>();
if(!omlNet.OML_GetCName(npFullPath,tcs)){return new Result_OML_GetCName{State=State_OML_Normal.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_Remove>OML_RemoveAsync(string npEntry)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_Remove{State=State_OML_Remove.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_Remove>();
if(!omlNet.OML_Remove(npEntry,tcs)){return new Result_OML_Remove{State=State_OML_Remove.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_FormatSd>OML_FormatSdAsync()
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_FormatSd{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_FormatSd>();
if(!omlNet.OML_FormatSd(tcs)){return new Result_OML_FormatSd{State=State_OML_Normal.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_SetUserId>OML_SetUserIdAsync(REF_USER_ID_T npNewUserId)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_SetUserId{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_SetUserId>();
if(!omlNet.OML_SetUserId(npNewUserId,tcs)){return new Result_OML_SetUserId{State=State_OML_Normal.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_GetUserId>OML_GetUserIdAsync()
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_GetUserId{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_GetUserId>();
if(!omlNet.OML_GetUserId(tcs)){return new Result_OML_GetUserId{State=State_OML_Normal.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_StartContents>OML_StartContentsAsync(string npFullPath,REF_CNAME_T npCName,REF_XORSEED_T npXorSeed)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_StartContents{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_StartContents>();
if(!omlNet.OML_StartContents(npFullPath,npCName,npXorSeed,tcs)){return new Result_OML_StartContents{State=State_OML_Normal.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_StartContentsV2>OML_StartContentsV2Async(string npFullPath,REF_CNAME_V2_T npCName,REF_XORSEED_T npXorSeed,bool enabledCname,bool isXorEncrypt)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_StartContentsV2{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_StartContentsV2>();
if(!omlNet.OML_StartContentsV2(npFullPath,npCName,npXorSeed,enabledCname,isXorEncrypt,tcs)){return new Result_OML_StartContentsV2{State=State_OML_Normal.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_EndContents>OML_EndContentsAsync(bool nAsCancel)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_EndContents{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_EndContents>();
if(!omlNet.OML_EndContents(nAsCancel,tcs)){return new Result_OML_EndContents{State=State_OML_Normal.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_Send>OML_SendAsync(string npSrcFileName,string npMdsrKey,bool nIsMdsrNew,bool nIsXorEncrypt,string npDestFName,IProgress<int>iProgress)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_Send{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_Send>();
// The progress reporter goes straight to the library. Any reports are delivered on whatever thread
// that IProgress implementation chooses.
if(!omlNet.OML_Send(npSrcFileName,npMdsrKey,nIsMdsrNew,nIsXorEncrypt,npDestFName,tcs,iProgress)){return new Result_OML_Send{State=State_OML_Normal.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public async Task<Result_OML_Recv>OML_RecvAsync(string npSrcFName,IProgress<int>iProgress)
{
using(await _asyncLock.LockAsync().ConfigureAwait(false))
{
if(!IsConnected){return new Result_OML_Recv{State=State_OML_Normal.REF_OMLE_NG};}
var tcs=new TaskCompletionSource<Result_OML_Recv>();
// A receive is gated the same way as a send: NG without a library call when not connected.
if(!omlNet.OML_Recv(npSrcFName,tcs,iProgress)){return new Result_OML_Recv{State=State_OML_Normal.REF_OMLE_NG};}
return await tcs.Task.ConfigureAwait(false);
}}public Result_OML_Abort OML_Abort()
{
// Abort does not take the lock, so it can be called while another operation holds the lock and is
// still awaiting its result.
if(!IsConnected)
{
return new Result_OML_Abort{State=State_OML_Okng.REF_OMLE_NG};
}
// The abort result comes straight from the library. This method does not change IsConnected.
return omlNet.OML_Abort();
}
#region IDisposable Support
private bool disposedValue;
/// <summary>
/// Frees the wrapper but does not deinitialize or disconnect it, and leaves both state flags as
/// they were.
/// </summary>
protected virtual void Dispose(bool disposing)
{
if(!disposedValue)
{
if(disposing)
{
// The managed wrapper is disposed only on the explicit path. The finalizer must not touch it,
// because it may already have been finalized.
omlNet.Dispose();
}
disposedValue = true;
}
}
/// <summary>
/// The finalizer only marks the instance as disposed.
/// </summary>
~OmlNetAsync()
{
Dispose(false);
}
/// <summary>
/// リソースを解放します。
/// </summary>
public void Dispose()
{
Dispose(true);
// After an explicit dispose the finalizer is suppressed, so the cleanup runs only once.
GC.SuppressFinalize(this);
}
#endregion
}
}
