/*
 * Wraps a native Objective-C VPN manager class. Three string properties hold the local identifier,
 * the remote identifier and the server address. CreateVpnProfile hands an address, device ID, auth
 * token and a target object with a selector to the native side, and StartVPN and StopVPN send
 * messages with no arguments. Every member follows the same steps: null checks, managed strings
 * copied into temporary native NSStrings, a send through Messaging chosen by IsDirectBinding, then
 * release of the temporaries. No state is kept on the managed side; every value lives in the
 * native object behind Handle.
 */
using System;
using System.ComponentModel;

using Foundation;
using ObjCRuntime;
using ApiDefinition;

namespace Dalrotia.VPN.NativeBinding.OSX
{
	[Register("VPNManager", true)]
	public class VPNManager : NSObject
	{
		/// <summary>
		/// The selector text must match the native method name character for character, including
		/// its spelling and capitalization, or the message reaches no method.
		/// </summary>
		const string selCreateVpnProfile_DeviceId_AuthTocken_Target_Response_ = "createVpnProfile:deviceId:authTocken:Target:Response:";
		/// <summary>
		/// Resolved once at type initialization; the const beside it holds the same text as the
		/// literal passed to Selector.GetHandle.
		/// </summary>
		static readonly IntPtr selCreateVpnProfile_DeviceId_AuthTocken_Target_Response_Handle = Selector.GetHandle ("createVpnProfile:deviceId:authTocken:Target:Response:");

		const string selLocalIdentifier = "localIdentifier";
		static readonly IntPtr selLocalIdentifierHandle = Selector.GetHandle ("localIdentifier");

		const string selRemoteIdentifier = "remoteIdentifier";
		static readonly IntPtr selRemoteIdentifierHandle = Selector.GetHandle ("remoteIdentifier");

		const string selServerAddress = "serverAddress";
		static readonly IntPtr selServerAddressHandle = Selector.GetHandle ("serverAddress");

		const string selSetLocalIdentifier_ = "setLocalIdentifier:";
		static readonly IntPtr selSetLocalIdentifier_Handle = Selector.GetHandle ("setLocalIdentifier:");

		const string selSetRemoteIdentifier_ = "setRemoteIdentifier:";
		static readonly IntPtr selSetRemoteIdentifier_Handle = Selector.GetHandle ("setRemoteIdentifier:");

		const string selSetServerAddress_ = "setServerAddress:";
		static readonly IntPtr selSetServerAddress_Handle = Selector.GetHandle ("setServerAddress:");

		const string selStartVPN = "startVPN";
		static readonly IntPtr selStartVPNHandle = Selector.GetHandle ("startVPN");

		const string selStopVPN = "stopVPN";
		static readonly IntPtr selStopVPNHandle = Selector.GetHandle ("stopVPN");

		/// <summary>
		/// Resolved by native class name, matching the Register attribute; ClassHandle exposes it
		/// so the runtime binds this type to that class.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("VPNManager");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public VPNManager () : base(NSObjectFlag.Empty)
		{
			// Direct binding holds when the concrete type lives in this assembly; for subclasses
			// defined elsewhere, init goes through objc_msgSendSuper so the native superclass
			// implementation runs.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				// InitializeHandle adopts the pointer that init returns, because the base call
				// with NSObjectFlag.Empty did not create the native object.
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected VPNManager (NSObjectFlag t) : base(t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal VPNManager (IntPtr handle) : base(handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		[Export ("createVpnProfile:deviceId:authTocken:Target:Response:")]
		public virtual void CreateVpnProfile (string addr, string deviceID, string authToken, NSObject target, Selector response)
		{
			// All five arguments are required; the first null found throws before any native
			// string is allocated, so nothing needs releasing on that path.
			if (addr == null)
				throw new ArgumentNullException ("addr");
			if (deviceID == null)
				throw new ArgumentNullException ("deviceID");
			if (authToken == null)
				throw new ArgumentNullException ("authToken");
			if (target == null)
				throw new ArgumentNullException ("target");
			if (response == null)
				throw new ArgumentNullException ("response");
			// Each string becomes a temporary native NSString that the managed side owns until the
			// release calls below.
			var nsaddr = NSString.CreateNative (addr);
			var nsdeviceID = NSString.CreateNative (deviceID);
			var nsauthToken = NSString.CreateNative (authToken);
			if (IsDirectBinding) {
				// target and response cross as raw pointers, the object handle and the selector
				// handle, in the argument order of the native selector.
				global::ApiDefinition.Messaging.void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr (this.Handle, selCreateVpnProfile_DeviceId_AuthTocken_Target_Response_Handle, nsaddr, nsdeviceID, nsauthToken, target.Handle, response.Handle);
			} else {
				global::ApiDefinition.Messaging.void_objc_msgSendSuper_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr (this.SuperHandle, selCreateVpnProfile_DeviceId_AuthTocken_Target_Response_Handle, nsaddr, nsdeviceID, nsauthToken, target.Handle, response.Handle);
			}
			// Releases happen only after the send returns, so the native method sees live strings
			// during the call.
			NSString.ReleaseNative (nsaddr);
			NSString.ReleaseNative (nsdeviceID);
			NSString.ReleaseNative (nsauthToken);
		}

		[Export ("startVPN")]
		public virtual void StartVPN ()
		{
			// The send returns nothing, so any outcome of the native operation is not surfaced to
			// the caller here.
			if (IsDirectBinding) {
				global::ApiDefinition.Messaging.void_objc_msgSend (this.Handle, selStartVPNHandle);
			} else {
				global::ApiDefinition.Messaging.void_objc_msgSendSuper (this.SuperHandle, selStartVPNHandle);
			}
		}

		[Export ("stopVPN")]
		public virtual void StopVPN ()
		{
			// Same shape as StartVPN, sending the stopVPN selector instead.
			if (IsDirectBinding) {
				global::ApiDefinition.Messaging.void_objc_msgSend (this.Handle, selStopVPNHandle);
			} else {
				global::ApiDefinition.Messaging.void_objc_msgSendSuper (this.SuperHandle, selStopVPNHandle);
			}
		}

		public virtual string LocalIdentifier {
			// Retain semantics mean the native setter keeps its own reference, which is why the
			// setters can release their temporary NSString right after the send.
			[Export ("localIdentifier", ArgumentSemantic.Retain)]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, selLocalIdentifierHandle));
				} else {
					return NSString.FromHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selLocalIdentifierHandle));
				}
			}
			[Export ("setLocalIdentifier:", ArgumentSemantic.Retain)]
			set {
				// Null is rejected, so the native property cannot be cleared through this setter.
				if (value == null)
					throw new ArgumentNullException ("value");
				var nsvalue = NSString.CreateNative (value);
				if (IsDirectBinding) {
					global::ApiDefinition.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetLocalIdentifier_Handle, nsvalue);
				} else {
					global::ApiDefinition.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetLocalIdentifier_Handle, nsvalue);
				}
				NSString.ReleaseNative (nsvalue);
			}
		}

		/// <summary>
		/// Same get and set steps as LocalIdentifier, against the remoteIdentifier selectors.
		/// </summary>
		public virtual string RemoteIdentifier {
			[Export ("remoteIdentifier", ArgumentSemantic.Retain)]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, selRemoteIdentifierHandle));
				} else {
					return NSString.FromHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selRemoteIdentifierHandle));
				}
			}
			[Export ("setRemoteIdentifier:", ArgumentSemantic.Retain)]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				var nsvalue = NSString.CreateNative (value);
				if (IsDirectBinding) {
					global::ApiDefinition.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetRemoteIdentifier_Handle, nsvalue);
				} else {
					global::ApiDefinition.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetRemoteIdentifier_Handle, nsvalue);
				}
				NSString.ReleaseNative (nsvalue);
			}
		}

		/// <summary>
		/// Same get and set steps as LocalIdentifier, against the serverAddress selectors; the
		/// setter also throws on null.
		/// </summary>
		public virtual string ServerAddress {
			[Export ("serverAddress", ArgumentSemantic.Retain)]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, selServerAddressHandle));
				} else {
					return NSString.FromHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selServerAddressHandle));
				}
			}
			[Export ("setServerAddress:", ArgumentSemantic.Retain)]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				var nsvalue = NSString.CreateNative (value);
				if (IsDirectBinding) {
					global::ApiDefinition.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetServerAddress_Handle, nsvalue);
				} else {
					global::ApiDefinition.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetServerAddress_Handle, nsvalue);
				}
				NSString.ReleaseNative (nsvalue);
			}
		}
	}
}
