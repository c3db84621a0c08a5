/*
 * Defines the diagnostic vocabulary (debug levels, group identifiers, status levels and their
 * event-argument types) and a MessageHandler that lets callers post debug, status and progress
 * messages. Most of MessageHandler's surface is static helpers. Each one first checks the shared
 * design-mode flag (debug helpers also ask NativeModule whether debugging is enabled), then
 * formats its text and forwards it with a fixed level to EmitDebugMessage or NotifyStatus.
 * Instances own a pointer to an 8-byte native object that Dispose releases. A std.exception_ptr
 * shim forwards copy and destroy to native helpers. RuntimeSupport keeps a lock-guarded stack of
 * handlers that runs when the application domain unloads or the process exits.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;
namespace TELDEDOR.HostTools.Common.EngineFrameworkClr
{
	/// <summary>
	/// Levels run EntryExit = 0, Parameter = 1, Enhanced = 2, Basic = 3, All = 4. The helpers below
	/// pick EntryExit, Basic or Enhanced themselves; NotifyDebug takes any level from the caller.
	/// </summary>
	public enum DebugLevel
	{
		EntryExit,
		Parameter,
		Enhanced,
		Basic,
		All
	}
	/// <summary>
	/// The first fifty members take the implicit values 0 to 49 in declaration order, so inserting
	/// one above GROUP_ENUM_APPLICATION shifts every later library value. The explicit starts pin
	/// the rest: APPLICATION = 100, PTTRANS_PLUGIN = 101, TEST_CODE = 102, UTILITY = 103, RSVD_ALL
	/// = 120, RSVD_LOCAL = 121.
	/// </summary>
	public enum GroupEnum
	{
		GROUP_ENUM_PTTRANSPORT_LIB,
		GROUP_ENUM_UENERGY_LIB,
		GROUP_ENUM_CMDLINE_LIB,
		GROUP_ENUM_A11EPROMCFGRW_LIB,
		GROUP_ENUM_CNDTEXT_LIB,
		GROUP_ENUM_CONFIGTOOLSCOREFRAMEWORK_LIB,
		GROUP_ENUM_CONFIGFWMANAGED_LIB,
		GROUP_ENUM_CURATORLIBRARY_LIB,
		GROUP_ENUM_CURATORWR_LIB,
		GROUP_ENUM_E2_LIB,
		GROUP_ENUM_FLASH_LIB,
		GROUP_ENUM_HYDTEXT_LIB,
		GROUP_ENUM_PSHELP_LIB,
		GROUP_ENUM_SQLITEMETADATAPROVIDER_LIB,
		GROUP_ENUM_TESTE2_LIB,
		GROUP_ENUM_TESTFLASH_LIB,
		GROUP_ENUM_TESTENGINE_LIB,
		GROUP_ENUM_VLINTLIBRARY_LIB,
		GROUP_ENUM_NVSENGINE_LIB,
		GROUP_ENUM_BCCMDTRANS_LIB,
		GROUP_ENUM_CHUNKSIOIMPL_LIB,
		GROUP_ENUM_KEYFILE_LIB,
		GROUP_ENUM_TRUNLOCK_LIB,
		GROUP_ENUM_HCITRANSPORT_LIB,
		GROUP_ENUM_PUNITEST_LIB,
		GROUP_ENUM_UNIPSLIB_LIB,
		GROUP_ENUM_HYDPARSER_LIB,
		GROUP_ENUM_PTAP_LIB,
		GROUP_ENUM_UNITEST_LIB,
		GROUP_ENUM_UNITESTHYD_LIB,
		GROUP_ENUM_COEXVALIDATOR_LIB,
		GROUP_ENUM_DFUIMAGE_LIB,
		GROUP_ENUM_HYDPROTOCOLS_LIB,
		GROUP_ENUM_FSIF_LIB,
		GROUP_ENUM_HYDEEPROM_LIB,
		GROUP_ENUM_HCIPACKER_LIB,
		GROUP_ENUM_ACLENGINE_LIB,
		GROUP_ENUM_ACCMD_LIB,
		GROUP_ENUM_DFUENGINE_LIB,
		GROUP_ENUM_UEOTAUIMG_LIB,
		GROUP_ENUM_UCI_PACKER_LIB,
		GROUP_ENUM_UCI_TRANSACTION_LIB,
		GROUP_ENUM_FASTPIPEENGINE_LIB,
		GROUP_ENUM_SECUREKEYENGINE_LIB,
		GROUP_ENUM_UENERGY_DEVICE_LIB,
		GROUP_ENUM_HID_DFU_LIB,
		GROUP_ENUM_QCTDOWNLOADENGINE_LIB,
		GROUP_ENUM_HYDISP_LIB,
		GROUP_ENUM_USER_PS_STORE_LIB,
		GROUP_ENUM_ISOENGINE_LIB,
		GROUP_ENUM_APPLICATION = 100,
		GROUP_ENUM_PTTRANS_PLUGIN,
		GROUP_ENUM_TEST_CODE,
		GROUP_ENUM_UTILITY,
		GROUP_ENUM_RSVD_ALL = 120,
		GROUP_ENUM_RSVD_LOCAL
	}
	/// <summary>
	/// Info = 0, Essential = 1, Warning = 2, Error = 3, All = 4. The Status helpers pass one of the
	/// first four.
	/// </summary>
	public enum StatusLevel
	{
		Info,
		Essential,
		Warning,
		Error,
		All
	}
	/// <summary>
	/// Level is typed as the base Enum, so a value of any enum type (StatusLevel from the helpers
	/// here) travels boxed, and a consumer has to test or cast it to read it.
	/// </summary>
	public class StatusEventArgs : EventArgs
	{
		public Enum Level;
		public string Message;
		public StatusEventArgs(Enum level, string message)
		{
			this.Level = level;
			this.Message = message;
		}
	}
	/// <summary>
	/// Carries the raw short handed to OnProgress. No range is enforced here, so any value from
	/// -32768 to 32767 reaches subscribers unchanged.
	/// </summary>
	public class ProgressEventArgs : EventArgs
	{
		public short Value;
		public ProgressEventArgs(short value)
		{
			this.Value = value;
		}
	}
	/// <summary>
	/// Same shape as StatusEventArgs. Level is a boxed Enum, normally a DebugLevel.
	/// </summary>
	public class DebugEventArgs : EventArgs
	{
		public Enum Level;
		public string Message;
		public DebugEventArgs(Enum level, string message)
		{
			this.Level = level;
			this.Message = message;
		}
	}
	public partial class MessageHandler : IDisposable
	{
		public delegate void DebugEventHandler(object sender, DebugEventArgs e);
		public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
		public delegate void StatusEventHandler(object sender, StatusEventArgs e);
		/// <summary>
		/// Shared by every instance and every static helper. When true, each Debug, Status and
		/// progress entry point returns before doing any formatting or notification.
		/// </summary>
		private static bool mInDesignMode;
		private unsafe CUnmanagedEngineObserver *mEngineObserver;
		/// <summary>
		/// Points to an 8-byte native block owned by this instance. DestroyUnmanaged is the only
		/// code shown that frees it, and it resets the field to null.
		/// </summary>
		private unsafe CUnmanagedMessageHandler *mUnmanaged;
		/// <summary>
		/// Static, so PreParseError returns the same text for every MessageHandler instance.
		/// </summary>
		private static string mPreParseError;
		public string PreParseError
		{
			get
			{
				return TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mPreParseError;
			}
		}
		/// <summary>
		/// Instance events. Raising them goes through raise_Status, raise_Progress, raise_Debug and
		/// OnProgress, each of which copies the delegate to a local before the null check.
		/// </summary>
		public event TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.StatusEventHandler Status;
		public event TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.ProgressEventHandler Progress;
		public event TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.DebugEventHandler Debug;
		/// <summary>
		/// Destroys the member stored at byte offset 4 of the 8-byte native object, then frees the
		/// whole 8-byte block. The member must go first, because deleting the block first would
		/// leave offset 4 pointing into freed memory. Setting the field to null makes a second call
		/// do nothing.
		/// </summary>
		private unsafe void DestroyUnmanaged()
		{
			CUnmanagedMessageHandler* ptr = this.mUnmanaged;
			if (ptr != null)
			{
				NativeModule.DestroyMember((UnmanagedMember*)((byte*)ptr + 4));
				NativeModule.Delete((void*)ptr, 8u);
				this.mUnmanaged = null;
			}
		}
		[SpecialName]
		protected void raise_Status(object sender, TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusEventArgs e)
		{
			TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.StatusEventHandler handler = this.Status;
			if (handler != null)
			{
				handler(sender, e);
			}
		}
		[SpecialName]
		protected void raise_Progress(object sender, TELDEDOR.HostTools.Common.EngineFrameworkClr.ProgressEventArgs e)
		{
			TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.ProgressEventHandler handler = this.Progress;
			if (handler != null)
			{
				handler(sender, e);
			}
		}
		/// <summary>
		/// Unlike raise_Progress, the sender is always this instance. Nothing happens in design
		/// mode or when there are no subscribers.
		/// </summary>
		public void OnProgress(short progress)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				TELDEDOR.HostTools.Common.EngineFrameworkClr.ProgressEventArgs progressEventArgs = new TELDEDOR.HostTools.Common.EngineFrameworkClr.ProgressEventArgs(progress);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.ProgressEventHandler handler = this.Progress;
				if (handler != null)
				{
					handler(this, progressEventArgs);
				}
			}
		}
		[SpecialName]
		protected void raise_Debug(object sender, TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugEventArgs e)
		{
			TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.DebugEventHandler handler = this.Debug;
			if (handler != null)
			{
				handler(sender, e);
			}
		}
		/// <summary>
		/// Emits "-&gt;" at EntryExit level with the first flag true and the second false. The
		/// DebugExit family uses the opposite pair, and every other debug helper passes both false.
		/// </summary>
		public static void DebugEntry()
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.EntryExit, true, false, "->", null);
			}
		}
		/// <summary>
		/// A null return value goes to the parameterless overload, so it is logged the same as an
		/// exit with no result. Any other object is passed as the final argument next to the
		/// "&lt;-" marker.
		/// </summary>
		public static void DebugExit(object aRetVal)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				if (aRetVal == null)
				{
					TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.DebugExit();
					return;
				}
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.EntryExit, false, true, "<-", aRetVal);
			}
		}
		public static void DebugExit()
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.EntryExit, false, true, "<-", null);
			}
		}
		/// <summary>
		/// The format is applied only after the guard, so a malformed format string or argument
		/// mismatch throws FormatException only while debugging is enabled. With a null format, the
		/// literal "&lt;- &lt;null&gt;" marker is emitted instead of calling string.Format.
		/// </summary>
		public static void DebugExitFormat(string aFormat, params object[] aArgs)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				if (aFormat != null)
				{
					string retVal = string.Format(aFormat, aArgs);
					TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.EntryExit, false, true, "<-", retVal);
					return;
				}
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.EntryExit, false, true, "<- <null>", null);
			}
		}
		/// <summary>
		/// The caller supplies the level. As with the other formatting helpers, string.Format runs
		/// only when debugging is on, so disabled logging costs one flag check and one native call.
		/// </summary>
		public static void NotifyDebug(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel debugLevel, string aFormat, params object[] args)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = string.Format(aFormat, args);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(debugLevel, false, false, text, null);
			}
		}
		public static void NotifyDebug(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel debugLevel, string text)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(debugLevel, false, false, text, null);
			}
		}
		/// <summary>
		/// Text is message and exception joined by one space; for example "Open failed" with an
		/// IOException gives "Open failed System.IO.IOException: ..." at Basic level. Because
		/// ToString is called on both, a null message or exception throws NullReferenceException,
		/// but only when debugging is enabled.
		/// </summary>
		public static void DebugBasic(object message, Exception exception)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = string.Format("{0} {1}", message.ToString(), exception.ToString());
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Basic, false, false, text, null);
			}
		}
		/// <summary>
		/// A null message throws NullReferenceException from ToString while debugging is enabled;
		/// with debugging off it is never touched.
		/// </summary>
		public static void DebugBasic(object message)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = message.ToString();
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Basic, false, false, text, null);
			}
		}
		/// <summary>
		/// The Basic *Format overloads mirror string.Format's own overloads (one, two or three
		/// arguments, params, and an IFormatProvider form) and differ only in how the text is
		/// built.
		/// </summary>
		public static void DebugBasicFormat(string format, object arg0, object arg1, object arg2)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = string.Format(format, arg0, arg1, arg2);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Basic, false, false, text, null);
			}
		}
		public static void DebugBasicFormat(string format, object arg0, object arg1)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = string.Format(format, arg0, arg1);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Basic, false, false, text, null);
			}
		}
		/// <summary>
		/// The provider controls culture-sensitive formatting of the arguments, for example the
		/// decimal separator of a double. The other overloads use string.Format's default culture
		/// handling.
		/// </summary>
		public static void DebugBasicFormat(IFormatProvider provider, string format, params object[] args)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = string.Format(provider, format, args);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Basic, false, false, text, null);
			}
		}
		public static void DebugBasicFormat(string format, params object[] args)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = string.Format(format, args);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Basic, false, false, text, null);
			}
		}
		public static void DebugBasicFormat(string format, object arg0)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = string.Format(format, arg0);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Basic, false, false, text, null);
			}
		}
		/// <summary>
		/// Same as the Basic pair above, but logged at Enhanced level. Both overloads call
		/// ToString, so a null argument throws only when debugging is enabled.
		/// </summary>
		public static void DebugEnhanced(object message, Exception exception)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = string.Format("{0} {1}", message.ToString(), exception.ToString());
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Enhanced, false, false, text, null);
			}
		}
		public static void DebugEnhanced(object message)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = message.ToString();
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Enhanced, false, false, text, null);
			}
		}
		/// <summary>
		/// The Enhanced *Format overloads mirror the Basic ones one for one; only the DebugLevel
		/// passed on changes.
		/// </summary>
		public static void DebugEnhancedFormat(string format, object arg0, object arg1, object arg2)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = string.Format(format, arg0, arg1, arg2);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Enhanced, false, false, text, null);
			}
		}
		public static void DebugEnhancedFormat(string format, object arg0, object arg1)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = string.Format(format, arg0, arg1);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Enhanced, false, false, text, null);
			}
		}
		public static void DebugEnhancedFormat(IFormatProvider provider, string format, params object[] args)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = string.Format(provider, format, args);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Enhanced, false, false, text, null);
			}
		}
		public static void DebugEnhancedFormat(string format, params object[] args)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = string.Format(format, args);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Enhanced, false, false, text, null);
			}
		}
		public static void DebugEnhancedFormat(string format, object arg0)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode && NativeModule.IsDebugEnabled())
			{
				string text = string.Format(format, arg0);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.EmitDebugMessage(TELDEDOR.HostTools.Common.EngineFrameworkClr.DebugLevel.Enhanced, false, false, text, null);
			}
		}
		/// <summary>
		/// Status helpers check only the design-mode flag, not IsDebugEnabled, so status text is
		/// always formatted and sent outside design mode. A null message throws
		/// NullReferenceException from ToString.
		/// </summary>
		public static void StatusInfo(object message)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = message.ToString();
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Info, text);
			}
		}
		/// <summary>
		/// The Info, Essential, Warning and Error *Format families share this shape. Each formats
		/// with the matching string.Format overload and passes its fixed StatusLevel to
		/// NotifyStatus.
		/// </summary>
		public static void StatusInfoFormat(string format, object arg0, object arg1, object arg2)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, arg0, arg1, arg2);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Info, text);
			}
		}
		public static void StatusInfoFormat(string format, object arg0, object arg1)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, arg0, arg1);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Info, text);
			}
		}
		public static void StatusInfoFormat(IFormatProvider provider, string format, params object[] args)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(provider, format, args);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Info, text);
			}
		}
		public static void StatusInfoFormat(string format, params object[] args)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, args);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Info, text);
			}
		}
		public static void StatusInfoFormat(string format, object arg0)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, arg0);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Info, text);
			}
		}
		/// <summary>
		/// Essential level, same null and design-mode behaviour as StatusInfo.
		/// </summary>
		public static void StatusEssential(object message)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = message.ToString();
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Essential, text);
			}
		}
		public static void StatusEssentialFormat(string format, object arg0, object arg1, object arg2)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, arg0, arg1, arg2);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Essential, text);
			}
		}
		public static void StatusEssentialFormat(string format, object arg0, object arg1)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, arg0, arg1);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Essential, text);
			}
		}
		public static void StatusEssentialFormat(IFormatProvider provider, string format, params object[] args)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(provider, format, args);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Essential, text);
			}
		}
		public static void StatusEssentialFormat(string format, params object[] args)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, args);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Essential, text);
			}
		}
		public static void StatusEssentialFormat(string format, object arg0)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, arg0);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Essential, text);
			}
		}
		/// <summary>
		/// Warning level, same null and design-mode behaviour as StatusInfo.
		/// </summary>
		public static void StatusWarning(object message)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = message.ToString();
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Warning, text);
			}
		}
		public static void StatusWarningFormat(string format, object arg0, object arg1, object arg2)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, arg0, arg1, arg2);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Warning, text);
			}
		}
		public static void StatusWarningFormat(string format, object arg0, object arg1)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, arg0, arg1);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Warning, text);
			}
		}
		public static void StatusWarningFormat(IFormatProvider provider, string format, params object[] args)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(provider, format, args);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Warning, text);
			}
		}
		public static void StatusWarningFormat(string format, params object[] args)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, args);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Warning, text);
			}
		}
		public static void StatusWarningFormat(string format, object arg0)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, arg0);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Warning, text);
			}
		}
		/// <summary>
		/// Error level, same null and design-mode behaviour as StatusInfo.
		/// </summary>
		public static void StatusError(object message)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = message.ToString();
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Error, text);
			}
		}
		public static void StatusErrorFormat(string format, object arg0, object arg1, object arg2)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, arg0, arg1, arg2);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Error, text);
			}
		}
		public static void StatusErrorFormat(string format, object arg0, object arg1)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, arg0, arg1);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Error, text);
			}
		}
		public static void StatusErrorFormat(IFormatProvider provider, string format, params object[] args)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(provider, format, args);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Error, text);
			}
		}
		public static void StatusErrorFormat(string format, params object[] args)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, args);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Error, text);
			}
		}
		public static void StatusErrorFormat(string format, object arg0)
		{
			if (!TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.mInDesignMode)
			{
				string text = string.Format(format, arg0);
				TELDEDOR.HostTools.Common.EngineFrameworkClr.MessageHandler.NotifyStatus(TELDEDOR.HostTools.Common.EngineFrameworkClr.StatusLevel.Error, text);
			}
		}
		/// <summary>
		/// Native memory is released only when disposing is true. A call with false does nothing
		/// here, so the native block is freed only through an explicit Dispose.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.DestroyUnmanaged();
			}
		}
		/// <summary>
		/// SuppressFinalize runs after the native block has been released, so the object then skips
		/// finalization.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
namespace std
{
	/// <summary>
	/// Fixed at 8 bytes with sequential layout so a pointer to it can be passed straight to the
	/// native helpers that manage its contents.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass]
	internal struct exception_ptr
	{
		/// <summary>
		/// Copies the exception pointer from source into target through the native helper. Both pointers
		/// must refer to valid 8-byte storage.
		/// </summary>
		[SpecialName]
		public static unsafe void Copy(std.exception_ptr* target, std.exception_ptr* source)
		{
			NativeModule.__ExceptionPtrCopy((void*)target, (void*)source);
		}
		[SpecialName]
		public static unsafe void Destroy(std.exception_ptr* target)
		{
			NativeModule.__ExceptionPtrDestroy((void*)target);
		}
	}
}
namespace RuntimeSupport
{
	/// <summary>
	/// Subclasses Stack, so handlers are kept and enumerated last-pushed first. Cleanup registered
	/// later therefore runs before cleanup registered earlier.
	/// </summary>
	internal class ModuleUninitializer : Stack
	{
		/// <summary>
		/// One shared lock guards every push and the unload walk, so a handler cannot be added
		/// while the stack is being enumerated.
		/// </summary>
		private static object @lock;
		internal static ModuleUninitializer _ModuleUninitializer;
		/// <summary>
		/// Monitor.Enter with the lockTaken flag lets the finally block release the lock only if it
		/// was actually acquired. PrepareDelegate prepares the handler in advance so it can later
		/// run inside the constrained region of the unload walk.
		/// </summary>
		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
				RuntimeHelpers.PrepareDelegate(handler);
				this.Push(handler);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(ModuleUninitializer.@lock);
				}
			}
		}
		/// <summary>
		/// The lock is assigned before the singleton is constructed, so it already exists by the
		/// time any code can reach the instance and call AddHandler.
		/// </summary>
		[SecurityCritical]
		static ModuleUninitializer()
		{
			ModuleUninitializer.@lock = new object();
			ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
		}
		/// <summary>
		/// The same delegate is subscribed to both DomainUnload and ProcessExit. The stack is not
		/// emptied after a walk, so if both events are raised, each handler runs once per event.
		/// </summary>
		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			EventHandler value = new EventHandler(this.SingletonDomainUnload);
			AppDomain.CurrentDomain.DomainUnload += value;
			AppDomain.CurrentDomain.ProcessExit += value;
		}
		/// <summary>
		/// Calls every stored handler under the lock with the event's own source and arguments. If
		/// one handler throws, the handlers after it are skipped; the finally blocks still dispose
		/// the enumerator when it supports IDisposable and still release the lock.
		/// </summary>
		[SecurityCritical, PrePrepareMethod]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
				IEnumerator enumerator = this.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						((EventHandler)enumerator.Current)(source, arguments);
					}
				}
				finally
				{
					IDisposable disposable = enumerator as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(ModuleUninitializer.@lock);
				}
			}
		}
	}
	/// <summary>
	/// The protected constructor taking SerializationInfo and StreamingContext lets this exception
	/// be rebuilt when it is deserialized. The public parameterless constructor creates it with the
	/// base Exception defaults.
	/// </summary>
	[Serializable]
	internal class OpenMPWithMultipleAppdomainsException : Exception
	{
		protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
		public OpenMPWithMultipleAppdomainsException()
		{
		}
	}
}
