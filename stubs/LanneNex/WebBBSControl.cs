// Stand-in of the LanneNex WebBBS ActiveX control: the members that PelroRia calls, and the
// _IWebBBSEvents connection point. ole32.c hands a new one to `new WebBBSClass()`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using Interop.LanneNex;

namespace LanneNex
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class WebBBSControl : IWebBBS, IConnectionPointContainer, IConnectionPoint
    {
        private readonly SortedDictionary<int, _IWebBBSEvents> sinks = new SortedDictionary<int, _IWebBBSEvents>();
        private int lastCookie;
        private List<string> batch = new List<string>();

        public static IntPtr Create()
        {
            return Marshal.GetIUnknownForObject(new WebBBSControl());
        }

        private List<_IWebBBSEvents> Sinks()
        {
            lock (sinks)
                return new List<_IWebBBSEvents>(sinks.Values);
        }

        public void CheckInstall()
        {
            foreach (_IWebBBSEvents sink in Sinks())
                sink.InstallCompleteEvent();
        }

        public void ShowUpFileDlg()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                    return;

                foreach (string path in dialog.FileNames)
                    SelectComplete(path, new FileInfo(path).Length.ToString(), "F");
            }
        }

        public void SelectComplete(string strPath, string strSize, string strMode)
        {
            foreach (_IWebBBSEvents sink in Sinks())
                sink.UpSelectComplete(strPath, strSize, strMode);
        }

        public void UpLoadInit()
        {
            batch = new List<string>();
        }

        public void UpLoadInfo(string strIdx)
        {
            batch.Add(strIdx);
        }

        public void UpLoadEnd(string strUserID, string strUserPW)
        {
            Console.WriteLine("UpLoadEnd " + strUserID + " " + string.Join(" ", batch));
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(_IWebBBSEvents).GUID)
                throw new COMException("No such connection point", unchecked((int)0x80040200));
            ppCP = this;
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            lock (sinks)
            {
                pdwCookie = ++lastCookie;
                sinks.Add(pdwCookie, (_IWebBBSEvents)pUnkSink);
            }
        }

        public void Unadvise(int dwCookie)
        {
            // An unknown or already removed cookie is ignored here, while the COM IConnectionPoint
            // contract has Unadvise fail with CONNECT_E_NOCONNECTION.
            lock (sinks)
                sinks.Remove(dwCookie);
        }

        public void AllowPopUp(string strTemp) { throw new NotImplementedException(); }
        public void DownLoadInit() { throw new NotImplementedException(); }
        public void DownLoadInfo(string strIdx, string strPath) { throw new NotImplementedException(); }
        public void DownLoadEnd(string strUserID, string strUserPW) { throw new NotImplementedException(); }
        public void LauncherExplorer(string strUserID, string strUserPW) { throw new NotImplementedException(); }
        public string LauncherWebLink(string strUserID, string strUserPW, string strWebLink) { throw new NotImplementedException(); }
        public void ReflashCashCount() { throw new NotImplementedException(); }
        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) { throw new NotImplementedException(); }
        public void GetConnectionInterface(out Guid pIID) { throw new NotImplementedException(); }
        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { throw new NotImplementedException(); }
        public void EnumConnections(out IEnumConnections ppEnum) { throw new NotImplementedException(); }
    }
}
