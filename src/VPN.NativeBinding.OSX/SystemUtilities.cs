/*
 * Wraps a native Objective-C class that reports the default network interface name, a traffic
 * counter for a named interface, and a system UUID string. Each call turns managed arguments into
 * native NSStrings, sends a cached selector through the Messaging entry points, and turns the
 * result back into a managed value. Every member chooses between a direct send to Handle and a
 * superclass send through SuperHandle based on IsDirectBinding, which each constructor sets before
 * anything else.
 */
using System;
using System.ComponentModel;

using Foundation;
using ObjCRuntime;
using ApiDefinition;

namespace Dalrotia.VPN.NativeBinding.OSX
{
	[Register("SystemUtilities", true)]
	public class SystemUtilities : NSObject
	{
		const string selGetDefaultInterfaceName = "getDefaultInterfaceName";
		/// <summary>
		/// Each selector handle is resolved once when the type initializes and reused on every
		/// call.
		/// </summary>
		static readonly IntPtr selGetDefaultInterfaceNameHandle = Selector.GetHandle ("getDefaultInterfaceName");

		const string selGetTrafficForInterface_ = "getTrafficForInterface:";
		static readonly IntPtr selGetTrafficForInterface_Handle = Selector.GetHandle ("getTrafficForInterface:");

		const string selQuerySystemUUID = "querySystemUUID";
		static readonly IntPtr selQuerySystemUUIDHandle = Selector.GetHandle ("querySystemUUID");

		/// <summary>
		/// Looks up the native class by the same name as the Register attribute, whose second
		/// argument marks this type as a wrapper of an existing native class; ClassHandle returns
		/// it.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("SystemUtilities");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public SystemUtilities () : base(NSObjectFlag.Empty)
		{
			// True only when the runtime type is declared in this binding's own assembly; a
			// subclass from another assembly sends init to the superclass implementation instead.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				// The base call with NSObjectFlag.Empty creates no native object, so the pointer
				// that the native init returns is adopted here as this object's handle.
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected SystemUtilities (NSObjectFlag t) : base(t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		/// <summary>
		/// Wraps a native instance that already exists; no init message is sent.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal SystemUtilities (IntPtr handle) : base(handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		[Export ("getTrafficForInterface:")]
		public virtual UInt64 GetTrafficForInterface (string name)
		{
			if (name == null)
				throw new ArgumentNullException ("name");
			// The temporary NSString lives only for the duration of the send and is released right
			// after it.
			var nsname = NSString.CreateNative (name);
			UInt64 ret;
			if (IsDirectBinding) {
				ret = global::ApiDefinition.Messaging.UInt64_objc_msgSend_IntPtr (this.Handle, selGetTrafficForInterface_Handle, nsname);
			} else {
				ret = global::ApiDefinition.Messaging.UInt64_objc_msgSendSuper_IntPtr (this.SuperHandle, selGetTrafficForInterface_Handle, nsname);
			}
			NSString.ReleaseNative (nsname);
			return ret;
		}

		public virtual string DefaultInterfaceName {
			[Export ("getDefaultInterfaceName")]
			get {
				if (IsDirectBinding) {
					// Each read sends the message again and builds a new managed string from the
					// returned pointer; nothing is cached.
					return NSString.FromHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (base.Handle, selGetDefaultInterfaceNameHandle));
				} else {
					return NSString.FromHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (base.SuperHandle, selGetDefaultInterfaceNameHandle));
				}
			}
		}

		public virtual string QuerySystemUUID {
			[Export ("querySystemUUID")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (base.Handle, selQuerySystemUUIDHandle));
				} else {
					return NSString.FromHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (base.SuperHandle, selQuerySystemUUIDHandle));
				}
			}
		}
	}
}
