/*
 * Declares the P/Invoke entry points into the Objective-C runtime that the binding classes use to
 * send messages. The native entry points take whatever arguments the caller passes, so each
 * combination of return type and argument count needs its own extern declaration bound to the same
 * native symbol. Names spell out the return type and argument shape, and each shape comes as a
 * pair: a plain send and a Super send.
 */
using System;
using System.Runtime.InteropServices;
using ObjCRuntime;


namespace ApiDefinition {

	internal class Messaging {
		const string LIBOBJC_DYLIB = "/usr/lib/libobjc.dylib";

		/// <summary>
		/// Compared with GetType().Assembly in each binding constructor to decide IsDirectBinding.
		/// </summary>
		static internal System.Reflection.Assembly this_assembly = typeof (Messaging).Assembly;

		#region IntPtr_objc_msgSend

		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSend")]
		public extern static nint IntPtr_objc_msgSend(nint receiever, nint selector);

		/// <summary>
		/// The Super variants receive SuperHandle from the bindings instead of the object handle,
		/// so the native superclass implementation of the selector runs.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSendSuper")]
		public extern static nint IntPtr_objc_msgSendSuper(nint receiever, nint selector);

		#endregion

		#region IntPtr_objc_msgSend_IntPtr

		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSend")]
		public extern static nint IntPtr_objc_msgSend_IntPtr (nint receiever, nint selector, nint arg1);

		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSendSuper")]
		public extern static nint IntPtr_objc_msgSendSuper_IntPtr (nint receiever, nint selector, nint arg1);

		#endregion

		#region UInt64_objc_msgSend_IntPtr

		/// <summary>
		/// Used by GetTrafficForInterface; the native result arrives as an unsigned 64-bit value
		/// through the same objc_msgSend symbol.
		/// </summary>
		[DllImport(LIBOBJC_DYLIB, EntryPoint="objc_msgSend")]
		public extern static ulong UInt64_objc_msgSend_IntPtr (nint receiver, nint selector, nint arg1);

		[DllImport(LIBOBJC_DYLIB, EntryPoint="objc_msgSendSuper")]
		public extern static ulong UInt64_objc_msgSendSuper_IntPtr (nint receiver, nint selector, nint arg1);

		#endregion

		#region void_objc_msgSend_IntPtr

		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSend")]
		public extern static void void_objc_msgSend_IntPtr (nint receiver, nint selector, nint arg1);

		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSendSuper")]
		public extern static void void_objc_msgSendSuper_IntPtr (nint receiver, nint selector, nint arg1);

		/// <summary>
		/// Five pointer-sized arguments after the selector, matching the five-part selector that
		/// CreateVpnProfile sends.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSend")]
		public extern static void void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr (nint receiver, nint selector, nint arg1, nint arg2, nint arg3, nint arg4, nint arg5);

		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSendSuper")]
		public extern static void void_objc_msgSendSuper_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr (nint receiver, nint selector, nint arg1, nint arg2, nint arg3, nint arg4, nint arg5);

		#endregion

		#region void_objc_msgSend

		/// <summary>
		/// For selectors with no arguments and no result, such as startVPN and stopVPN.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSend")]
		public extern static void void_objc_msgSend (nint receiver, nint selector);

		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSendSuper")]
		public extern static void void_objc_msgSendSuper (nint receiver, nint selector);
		#endregion
		}
	} // namespace ApiDefinition
