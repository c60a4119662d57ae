/*
 * Observes Gecko HTTP traffic. It adds a bearer token to every request and adds the user agent and
 * device details to main-document requests. For main-document responses it counts repeats of the
 * same non-200 status and raises events carrying that count. The static lastEvent and loopCount
 * are shared by all instances.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Gecko;
using Gecko.Net;

namespace TorveTia
{
	/// <summary>
	/// The channel is disposed when Observe returns, so handlers must use it before they return.
	/// </summary>
	public class MyEventArgs : EventArgs
	{
		private readonly HttpChannel _channel;

		public HttpChannel Channel => _channel;

		public uint LoopCount { get; private set; }

		public MyEventArgs(HttpChannel channel, uint loopCount)
		{
			_channel = channel;
			LoopCount = loopCount;
		}
	}

	public class EduLibNetworkObserver : nsIObserver, nsISupports
	{
		public delegate void MyEventHandler(MyEventArgs e);

		/// <summary>
		/// Status of the previous main-document response, and 0 before the first one.
		/// </summary>
		private static uint lastEvent = 0u;

		private static uint loopCount = 0u;

		private EducationalLibrary fmMain;

		private string userAgent;

		public event MyEventHandler Event302;

		public event MyEventHandler Event401;

		public event MyEventHandler Event404;

		public event MyEventHandler Event407;

		public event MyEventHandler Event500;

		public event MyEventHandler EventAll;

		void nsIObserver.Observe(nsISupports aSubject, string aTopic, string aData)
		{
			switch (aTopic)
			{
			case "http-on-modify-request":
			{
				using (HttpChannel channel = HttpChannel.Create(aSubject))
				{
					Request(channel);
				}
				break;
			}
			case "http-on-examine-response":
			{
				using (HttpChannel channel2 = HttpChannel.Create(aSubject))
				{
					Response(channel2);
				}
				break;
			}
			}
		}

		protected virtual void Request(HttpChannel channel)
		{
			// The token is looked up per host, and a blank token sends no Authorization header.
			string accessToken = AccessTokenManager.GetAccessToken(channel.Uri.Host, "access_token");
			if (!string.IsNullOrWhiteSpace(accessToken))
			{
				channel.SetRequestHeader("Authorization", "Bearer " + accessToken, throwOnError: false);
			}
			else
			{
				// Addresses are logged without their query, which can carry the access token.
				EduLibCommon.OutputLog("NO Authorization Header!", channel.Uri.GetLeftPart(UriPartial.Path));
			}
			// The device details are serialized again for each main document, so the header
			// follows the current ActiveDeviceInfo.
			if (channel.Instance.GetIsMainDocumentChannelAttribute())
			{
				EduLibCommon.OutputLog("Request", channel.Uri.GetLeftPart(UriPartial.Path));
				channel.SetRequestHeader("User-Agent", userAgent, throwOnError: false);
				channel.SetRequestHeader("Connect-Device", JsonUtility.Serialize(fmMain.ActiveDeviceInfo), throwOnError: false);
			}
		}

		protected virtual void Response(HttpChannel channel)
		{
			if (!channel.Instance.GetIsMainDocumentChannelAttribute())
			{
				return;
			}
			EduLibCommon.OutputLog(string.Concat("Response(", channel.ResponseStatus, ")", channel.Uri.GetLeftPart(UriPartial.Path)));
			// For example 302, 302, 302 gives loopCount 0, 1 and 2, and a later 200 resets it to
			// 0.
			if (lastEvent == channel.ResponseStatus && channel.ResponseStatus != 200)
			{
				loopCount++;
				EduLibCommon.OutputLog("loopCount", loopCount.ToString());
			}
			else if (loopCount > 0)
			{
				EduLibCommon.OutputLog("Reset loopCount");
				loopCount = 0u;
			}
			// These events are raised without a null check, so each one needs a handler before
			// responses arrive.
			EventAll(new MyEventArgs(channel, loopCount));
			switch (channel.ResponseStatus)
			{
			case 302u:
				Event302(new MyEventArgs(channel, loopCount));
				break;
			case 401u:
				// A 401 response is cancelled before Event401 handlers run.
				channel.Cancel(-2142568446);
				Event401(new MyEventArgs(channel, loopCount));
				break;
			case 404u:
				Event404(new MyEventArgs(channel, loopCount));
				break;
			case 407u:
				Event407(new MyEventArgs(channel, loopCount));
				break;
			case 500u:
				Event500(new MyEventArgs(channel, loopCount));
				break;
			}
			lastEvent = channel.ResponseStatus;
		}

		public EduLibNetworkObserver(EducationalLibrary fmMain)
		{
			this.fmMain = fmMain;
			FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
			this.userAgent = $"{Environment.OSVersion.ToString()} {versionInfo.ProductName}/{versionInfo.FileVersion}";
		}

		IntPtr nsISupports.QueryInterface(ref Guid uuid)
		{
			IntPtr iUnknownForObject = Marshal.GetIUnknownForObject(this);
			IntPtr interfacePointer;
			// Both pointers are released before returning, so the reference count is unchanged; an
			// unsupported interface yields IntPtr.Zero.
			Marshal.QueryInterface(iUnknownForObject, ref uuid, out interfacePointer);
			Marshal.Release(iUnknownForObject);
			if (interfacePointer != IntPtr.Zero)
			{
				Marshal.Release(interfacePointer);
			}
			return interfacePointer;
		}

		int nsISupports.AddRef()
		{
			return Marshal.AddRef(Marshal.GetIUnknownForObject(this));
		}

		int nsISupports.Release()
		{
			return Marshal.Release(Marshal.GetIUnknownForObject(this));
		}
	}
}
