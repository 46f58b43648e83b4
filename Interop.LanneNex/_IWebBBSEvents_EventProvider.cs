/*
 * Passes handlers for the control's two events on to the class's add_ and remove_ methods, and
 * tears the event connection down. Finalize holds a lock on this instance while it unadvises each
 * sink helper's cookie on the connection point. It then releases the connection point's runtime
 * callable wrapper and swallows any exception.
 */
namespace Interop.LanneNex
{
	using System;
	using System.Runtime.InteropServices;
	using System.Threading;

	internal sealed partial class _IWebBBSEvents_EventProvider
	{
		event _IWebBBSEvents_InstallCompleteEventEventHandler _IWebBBSEvents_Event.InstallCompleteEvent
		{
			add
			{
				add_InstallCompleteEvent(value);
			}
			remove
			{
				remove_InstallCompleteEvent(value);
			}
		}

		event _IWebBBSEvents_UpSelectCompleteEventHandler _IWebBBSEvents_Event.UpSelectComplete
		{
			add
			{
				add_UpSelectComplete(value);
			}
			remove
			{
				remove_UpSelectComplete(value);
			}
		}

		public void Finalize()
		{
			// Monitor.Enter sets lockTaken only once it holds the lock, so the finally block exits
			// only a lock that was actually taken.
			bool lockTaken = false;
			try
			{
				Monitor.Enter(this, ref lockTaken);
				if (m_ConnectionPoint == null)
				{
					return;
				}
				int count = m_aEventSinkHelpers.Count;
				int i = 0;
				if (0 < count)
				{
					do
					{
						_IWebBBSEvents_SinkHelper sinkHelper = (_IWebBBSEvents_SinkHelper)m_aEventSinkHelpers[i];
						m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
						i++;
					}
					while (i < count);
				}
				Marshal.ReleaseComObject(m_ConnectionPoint);
			}
			catch (Exception)
			{
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(this);
				}
			}
		}
	}
}
