/*
 * Carries the server URLs and a server count for an item browser event. One constructor wraps a
 * single URL in a one-element array, and the other keeps a given array, so OpcUrls reads the same
 * way in both cases. Neither property has a setter, so the values are fixed once a constructor
 * finishes.
 */
using System;
using Fenvovo.ClientAce.OpcCmn;

namespace Fenvovo.ClientAce.BrowseControls
{
    public class ItemBrowserEventArgs : EventArgs
    {
        #region Properties ********************************************************
        private OpcUrl[] m_Urls;
        public OpcUrl[] OpcUrls
        {
            get
            {
                return m_Urls;
            }
        }
        private int m_CurrentServerCount;
        public int CurrentServerCount
        {
            get
            {
                return m_CurrentServerCount;
            }
        }
        #endregion
        /// <summary>
        /// The entry trace reads url.Url, so a null url throws before any field is set.
        /// </summary>
        public ItemBrowserEventArgs(OpcUrl url, int currentServerCount)
        {
            #region Code Trace
            CustomTrace.GetInstance()
                .TraceCodeEntry(
                CustomTrace.BrowseControls,
                System.Diagnostics.TraceEventType.Verbose,
                CustomTrace.NoEventId,
                "ItemBrowserEventArgs::ItemBrowserEventArgs",
                "url: {0}, currentServerCount: {1}",
                url.Url, currentServerCount.ToString());
            #endregion
            // Wrapping the single URL lets consumers always treat OpcUrls as an array. For
            // example, one URL gives Length 1.
            m_Urls = new OpcUrl[1] { url };
            m_CurrentServerCount = currentServerCount;
            #region Code Trace
            CustomTrace.GetInstance()
                .TraceCodeExit(
                CustomTrace.BrowseControls,
                System.Diagnostics.TraceEventType.Verbose,
                CustomTrace.NoEventId,
                "ItemBrowserEventArgs::ItemBrowserEventArgs");
            #endregion
        }

        public ItemBrowserEventArgs(OpcUrl[] urls, int currentServerCount)
        {
            #region Code Trace
            // The trace reads urls.Length, so a null array throws here. An empty array is accepted
            // and logged as 0.
            CustomTrace.GetInstance()
                .TraceCodeEntry(
                CustomTrace.BrowseControls,
                System.Diagnostics.TraceEventType.Verbose,
                CustomTrace.NoEventId,
                "ItemBrowserEventArgs::ItemBrowserEventArgs",
                "urlCount: {0}, currentServerCount: {1}",
                urls.Length.ToString(), currentServerCount.ToString());
            #endregion
            // The caller's array reference is stored, not copied, so later changes to its elements
            // show through OpcUrls.
            m_Urls = urls;
            // The count is stored as given, with no range check against the number of URLs.
            m_CurrentServerCount = currentServerCount;
            #region Code Trace
            CustomTrace.GetInstance()
                .TraceCodeExit(
                CustomTrace.BrowseControls,
                System.Diagnostics.TraceEventType.Verbose,
                CustomTrace.NoEventId,
                "ItemBrowserEventArgs::ItemBrowserEventArgs");
            #endregion
        }
    }
}
