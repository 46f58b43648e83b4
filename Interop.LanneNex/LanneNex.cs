/*
 * Declares the managed view of a COM component: a dual interface with thirteen methods covering
 * install checks, file selection, upload, download and launching, a dispatch-only outgoing
 * interface with two events, and the creatable class that implements both. Callers create the
 * component as WebBBS and subscribe to InstallCompleteEvent or UpSelectComplete. The event
 * provider then finds the component's connection point for the event interface on first use and
 * advises one sink helper per handler. The component calls that sink, which forwards the arguments
 * to the stored delegate. Removing the last handler unadvises it and releases the connection
 * point, so the next subscription looks it up again.
 */
namespace Interop.LanneNex
{
	using System;
	using System.Collections;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Runtime.InteropServices.ComTypes;
	using System.Threading;

	/// <summary>
	/// The component calls this interface through IDispatch, so DispIds 1 and 2 are what select the
	/// event, not the method order.
	/// </summary>
	[ComImport]
	[Guid("42E31FF6-4D6B-4B1F-AD4F-C41D8B98BD1B")]
	[TypeLibType(TypeLibTypeFlags.FDispatchable)]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface _IWebBBSEvents
	{
		[DispId(1)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[PreserveSig]
		void InstallCompleteEvent();

		/// <summary>
		/// All three values arrive as BSTR strings, including the size, so any numeric use needs
		/// parsing on the managed side.
		/// </summary>
		[DispId(2)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[PreserveSig]
		void UpSelectComplete([MarshalAs(UnmanagedType.BStr)] string strPath, [MarshalAs(UnmanagedType.BStr)] string strSize, [MarshalAs(UnmanagedType.BStr)] string strMode);
	}

	/// <summary>
	/// Dual interface that can be called through the vtable or through IDispatch, so both the
	/// method order and the DispIds have to follow the component's type library.
	/// </summary>
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable)]
	[Guid("086BE2CA-002A-4ADC-82A5-8DA6E109D6C0")]
	[ComImport]
	public interface IWebBBS
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1)]
		void CheckInstall();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(2)]
		void AllowPopUp([In][MarshalAs(UnmanagedType.BStr)] string strTemp);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(3)]
		void ShowUpFileDlg();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(4)]
		void SelectComplete([MarshalAs(UnmanagedType.BStr)] string strPath, [MarshalAs(UnmanagedType.BStr)] string strSize, [MarshalAs(UnmanagedType.BStr)] string strMode);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(5)]
		void UpLoadInit();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(6)]
		void UpLoadInfo([MarshalAs(UnmanagedType.BStr)] string strIdx);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(7)]
		void UpLoadEnd([MarshalAs(UnmanagedType.BStr)] string strUserID, [MarshalAs(UnmanagedType.BStr)] string strUserPW);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(8)]
		void DownLoadInit();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(9)]
		void DownLoadInfo([MarshalAs(UnmanagedType.BStr)] string strIdx, [MarshalAs(UnmanagedType.BStr)] string strPath);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(10)]
		void DownLoadEnd([MarshalAs(UnmanagedType.BStr)] string strUserID, [MarshalAs(UnmanagedType.BStr)] string strUserPW);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(11)]
		void LauncherExplorer([MarshalAs(UnmanagedType.BStr)] string strUserID, [MarshalAs(UnmanagedType.BStr)] string strUserPW);

		/// <summary>
		/// The only member that returns a value; the BSTR result comes back as a managed string.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(12)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string LauncherWebLink([MarshalAs(UnmanagedType.BStr)] string strUserID, [MarshalAs(UnmanagedType.BStr)] string strUserPW, [MarshalAs(UnmanagedType.BStr)] string strWebLink);

		[DispId(13)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void ReflashCashCount();
	}

	/// <summary>
	/// Runtime-callable wrapper for this CLSID: each extern member has no managed body and forwards
	/// to the COM object. ComSourceInterfaces names the outgoing interface, written as a
	/// double-null-terminated list.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[ComSourceInterfaces("Interop.LanneNex._IWebBBSEvents\0\0")]
	[Guid("B968D558-706C-4F08-8FCA-C8F6C0BDF019")]
	[ComImport]
	public class WebBBSClass : IWebBBS, WebBBS, _IWebBBSEvents_Event
	{
		[DispId(1)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void CheckInstall();

		[DispId(2)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void AllowPopUp([In][MarshalAs(UnmanagedType.BStr)] string strTemp);

		[DispId(3)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void ShowUpFileDlg();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(4)]
		public virtual extern void SelectComplete([MarshalAs(UnmanagedType.BStr)] string strPath, [MarshalAs(UnmanagedType.BStr)] string strSize, [MarshalAs(UnmanagedType.BStr)] string strMode);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(5)]
		public virtual extern void UpLoadInit();

		[DispId(6)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void UpLoadInfo([MarshalAs(UnmanagedType.BStr)] string strIdx);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(7)]
		public virtual extern void UpLoadEnd([MarshalAs(UnmanagedType.BStr)] string strUserID, [MarshalAs(UnmanagedType.BStr)] string strUserPW);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(8)]
		public virtual extern void DownLoadInit();

		[DispId(9)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void DownLoadInfo([MarshalAs(UnmanagedType.BStr)] string strIdx, [MarshalAs(UnmanagedType.BStr)] string strPath);

		[DispId(10)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void DownLoadEnd([MarshalAs(UnmanagedType.BStr)] string strUserID, [MarshalAs(UnmanagedType.BStr)] string strUserPW);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(11)]
		public virtual extern void LauncherExplorer([MarshalAs(UnmanagedType.BStr)] string strUserID, [MarshalAs(UnmanagedType.BStr)] string strUserPW);

		[DispId(12)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string LauncherWebLink([MarshalAs(UnmanagedType.BStr)] string strUserID, [MarshalAs(UnmanagedType.BStr)] string strUserPW, [MarshalAs(UnmanagedType.BStr)] string strWebLink);

		[DispId(13)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void ReflashCashCount();

		/// <summary>
		/// Event accessors are routed through _IWebBBSEvents_Event, whose attribute hands
		/// subscription to _IWebBBSEvents_EventProvider.
		/// </summary>
		public virtual extern event _IWebBBSEvents_InstallCompleteEventEventHandler InstallCompleteEvent;

		public virtual extern event _IWebBBSEvents_UpSelectCompleteEventHandler UpSelectComplete;
	}

	/// <summary>
	/// Shares the IID of IWebBBS, and CoClass makes "new WebBBS()" create a WebBBSClass, giving
	/// callers one type with both methods and events.
	/// </summary>
	[ComImport]
	[Guid("086BE2CA-002A-4ADC-82A5-8DA6E109D6C0")]
	[CoClass(typeof(WebBBSClass))]
	public interface WebBBS : IWebBBS, _IWebBBSEvents_Event
	{
	}

	/// <summary>
	/// Hidden managed event surface that the attribute pairs with the source interface and with the
	/// provider class doing the connection-point work.
	/// </summary>
	[ComEventInterface(typeof(_IWebBBSEvents), typeof(_IWebBBSEvents_EventProvider))]
	[TypeLibType(TypeLibTypeFlags.FHidden)]
	[ComVisible(false)]
	public interface _IWebBBSEvents_Event
	{
		event _IWebBBSEvents_InstallCompleteEventEventHandler InstallCompleteEvent;

		event _IWebBBSEvents_UpSelectCompleteEventHandler UpSelectComplete;
	}

	[ComVisible(false)]
	public delegate void _IWebBBSEvents_InstallCompleteEventEventHandler();

	[ComVisible(false)]
	public delegate void _IWebBBSEvents_UpSelectCompleteEventHandler([MarshalAs(UnmanagedType.BStr)] string strPath, [MarshalAs(UnmanagedType.BStr)] string strSize, [MarshalAs(UnmanagedType.BStr)] string strMode);

	/// <summary>
	/// COM-visible callback object; each instance is advised separately and holds a delegate for
	/// only one of the two events, leaving the other null so that event does nothing on this sink.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FHidden)]
	public sealed class _IWebBBSEvents_SinkHelper : _IWebBBSEvents
	{
		/// <summary>
		/// Cookie returned by Advise; Unadvise needs it to disconnect exactly this sink.
		/// </summary>
		public int m_dwCookie;

		public _IWebBBSEvents_UpSelectCompleteEventHandler m_UpSelectCompleteDelegate;

		public _IWebBBSEvents_InstallCompleteEventEventHandler m_InstallCompleteEventDelegate;

		internal _IWebBBSEvents_SinkHelper()
		{
			m_dwCookie = 0;
			m_InstallCompleteEventDelegate = null;
			m_UpSelectCompleteDelegate = null;
		}

		public void InstallCompleteEvent()
		{
			// Reading the field into a local once means the null check and the call use the same
			// delegate even if the field changes in between.
			_IWebBBSEvents_InstallCompleteEventEventHandler installCompleteEventDelegate = m_InstallCompleteEventDelegate;
			if (installCompleteEventDelegate != null)
			{
				installCompleteEventDelegate();
			}
		}

		public void UpSelectComplete(string strPath, string strSize, string strMode)
		{
			_IWebBBSEvents_UpSelectCompleteEventHandler upSelectCompleteDelegate = m_UpSelectCompleteDelegate;
			if (upSelectCompleteDelegate != null)
			{
				upSelectCompleteDelegate(strPath, strSize, strMode);
			}
		}
	}

	internal sealed partial class _IWebBBSEvents_EventProvider : _IWebBBSEvents_Event, IDisposable
	{
		/// <summary>
		/// Weak reference so the provider does not keep the COM object alive; Init relies on the
		/// target still being reachable when the first handler is added.
		/// </summary>
		private WeakReference m_wkConnectionPointContainer;

		/// <summary>
		/// One sink per registered handler, null before the first add and again after the last
		/// remove.
		/// </summary>
		private ArrayList m_aEventSinkHelpers;

		private IConnectionPoint m_ConnectionPoint;

		private void Init()
		{
			// The event interface's GUID picks which connection point the container returns.
			Guid guid = typeof(_IWebBBSEvents).GUID;
			((IConnectionPointContainer)m_wkConnectionPointContainer.Target).FindConnectionPoint(ref guid, out m_ConnectionPoint);
			m_aEventSinkHelpers = new ArrayList();
		}

		public void add_InstallCompleteEvent(_IWebBBSEvents_InstallCompleteEventEventHandler pDelegate)
		{
			bool lockTaken = false;
			try
			{
				// Locking on the provider serialises adds and removes, so Init runs only once and
				// the list and connection point change together.
				Monitor.Enter(this, ref lockTaken);
				if (m_ConnectionPoint == null)
				{
					Init();
				}
				// Every add creates and advises a fresh sink, so adding the same delegate twice
				// makes it fire twice until it is removed twice.
				_IWebBBSEvents_SinkHelper sinkHelper = new _IWebBBSEvents_SinkHelper();
				m_ConnectionPoint.Advise(sinkHelper, out sinkHelper.m_dwCookie);
				sinkHelper.m_InstallCompleteEventDelegate = pDelegate;
				m_aEventSinkHelpers.Add(sinkHelper);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(this);
				}
			}
		}

		public void remove_InstallCompleteEvent(_IWebBBSEvents_InstallCompleteEventEventHandler pDelegate)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(this, ref lockTaken);
				if (m_aEventSinkHelpers != null)
				{
					// Count is taken before any removal, so the test further down checks whether
					// the list held only one sink.
					int count = m_aEventSinkHelpers.Count;
					int i = 0;
					if (0 < count)
					{
						do
						{
							_IWebBBSEvents_SinkHelper sinkHelper = (_IWebBBSEvents_SinkHelper)m_aEventSinkHelpers[i];
							// Delegate Equals matches on both target and method, so an equivalent
							// delegate created elsewhere also removes the handler.
							if (sinkHelper.m_InstallCompleteEventDelegate != null && sinkHelper.m_InstallCompleteEventDelegate.Equals(pDelegate))
							{
								m_aEventSinkHelpers.RemoveAt(i);
								m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
								// Example: with two sinks registered, count is 2 and the
								// connection point stays; removing the last sink finds count 1,
								// releases the COM connection point and clears both fields so the
								// next add runs Init again.
								if (count <= 1)
								{
									Marshal.ReleaseComObject(m_ConnectionPoint);
									m_ConnectionPoint = null;
									m_aEventSinkHelpers = null;
								}
								// Stops after the first match, so duplicate registrations are
								// removed one per call.
								break;
							}
							i++;
						}
						while (i < count);
					}
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(this);
				}
			}
		}

		public void add_UpSelectComplete(_IWebBBSEvents_UpSelectCompleteEventHandler pDelegate)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(this, ref lockTaken);
				// Same lazy setup as the other add accessor; both events share one connection
				// point and one sink list.
				if (m_ConnectionPoint == null)
				{
					Init();
				}
				// The sink is advised before the delegate is stored, so an event raised during
				// Advise finds a null delegate and is skipped.
				_IWebBBSEvents_SinkHelper sinkHelper = new _IWebBBSEvents_SinkHelper();
				m_ConnectionPoint.Advise(sinkHelper, out sinkHelper.m_dwCookie);
				sinkHelper.m_UpSelectCompleteDelegate = pDelegate;
				m_aEventSinkHelpers.Add(sinkHelper);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(this);
				}
			}
		}

		public void remove_UpSelectComplete(_IWebBBSEvents_UpSelectCompleteEventHandler pDelegate)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(this, ref lockTaken);
				if (m_aEventSinkHelpers != null)
				{
					int count = m_aEventSinkHelpers.Count;
					int i = 0;
					if (0 < count)
					{
						do
						{
							_IWebBBSEvents_SinkHelper sinkHelper = (_IWebBBSEvents_SinkHelper)m_aEventSinkHelpers[i];
							// Only sinks created by add_UpSelectComplete have this delegate set,
							// so sinks for the other event are passed over.
							if (sinkHelper.m_UpSelectCompleteDelegate != null && sinkHelper.m_UpSelectCompleteDelegate.Equals(pDelegate))
							{
								m_aEventSinkHelpers.RemoveAt(i);
								m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
								// Example: one InstallCompleteEvent sink plus one UpSelectComplete
								// sink gives count 2, so the shared connection point stays open
								// for the remaining event.
								if (count <= 1)
								{
									Marshal.ReleaseComObject(m_ConnectionPoint);
									m_ConnectionPoint = null;
									m_aEventSinkHelpers = null;
								}
								break;
							}
							i++;
						}
						while (i < count);
					}
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(this);
				}
			}
		}

		/// <summary>
		/// The cast checks when the provider is built that the object exposes
		/// IConnectionPointContainer; the actual lookup waits for the first subscription.
		/// </summary>
		public _IWebBBSEvents_EventProvider(object pContainer)
		{
			m_wkConnectionPointContainer = new WeakReference((IConnectionPointContainer)pContainer, false);
		}

		public void Dispose()
		{
			Finalize();
			GC.SuppressFinalize(this);
		}
	}
}
