/*
 * Keeps one shared NetAPI and one shared HostNodeAPI in static fields for the browse controls.
 * Each field stays null until its Initialize method runs. The matching property only returns the
 * field, so callers must initialize before they read it. Calling an Initialize method again
 * replaces the earlier instance.
 */
using Fenvovo.ClientAce.OpcCmn;

namespace Fenvovo.ClientAce.BrowseControls
{
    class APIManager
    {

        /// <summary>
        /// Shared by every reader of the NetAPI property, and null until InitializeNetAPI assigns
        /// it.
        /// </summary>
        private static NetAPI m_NetAPI = null;
        private static HostNodeAPI m_HostNodeAPI = null;


        #region Instance Accessors

        public static NetAPI NetAPI
        {
            get { return m_NetAPI; }
        }
        public static HostNodeAPI HostNodeAPI
        {
            get { return m_HostNodeAPI; }
        }

        #endregion

        /// <summary>
        /// The three flags go unchanged to the HostNodeAPI constructor, and they are also written
        /// as text into the entry trace.
        /// </summary>
        public static void InitializeHostNodeAPI(bool browseChildren, bool browseStatus, bool browseCapabilities)
        {
            #region Code Trace
            CustomTrace.GetInstance()
                .TraceCodeEntry(
                CustomTrace.BrowseControls,
                System.Diagnostics.TraceEventType.Verbose,
                CustomTrace.NoEventId,
                "APIManager::InitializeHostNodeAPI",
                "browseChildren: {0}, browseStatus: {1}, browseCapabilities: {2}",
                browseChildren.ToString(), browseStatus.ToString(), browseCapabilities.ToString());
            #endregion
            // The field is assigned only after construction finishes. If the constructor throws,
            // the old instance stays in place and the exit trace is skipped.
            m_HostNodeAPI = new HostNodeAPI(browseChildren, browseStatus, browseCapabilities);
            #region Code Trace
            CustomTrace.GetInstance()
                .TraceCodeExit(
                CustomTrace.BrowseControls,
                System.Diagnostics.TraceEventType.Verbose,
                CustomTrace.NoEventId,
                "APIManager::InitializeHostNodeAPI");
            #endregion
        }

        public static void InitializeNetAPI(Fenvovo.ClientAce.OpcCmn.ServerCategory[] categories)
        {
            #region Code Trace
            CustomTrace.GetInstance()
                .TraceCodeEntry(
                CustomTrace.BrowseControls,
                System.Diagnostics.TraceEventType.Verbose,
                CustomTrace.NoEventId,
                "APIManager::InitializeNetAPI");
            #endregion
            // The categories array is handed to NetAPI as it is, with no null or empty check here.
            m_NetAPI = new NetAPI(categories);
            #region Code Trace
            CustomTrace.GetInstance()
                .TraceCodeExit(
                CustomTrace.BrowseControls,
                System.Diagnostics.TraceEventType.Verbose,
                CustomTrace.NoEventId,
                "APIManager::InitializeNetAPI");
            #endregion
        }
    }
}
