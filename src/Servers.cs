/*
 * Provides COM server nodes that label themselves by ProgID and host. Also wraps the Windows
 * network enumeration API to fill a browse-tree node with the networks, domains and servers it
 * finds. WNetOpenEnum opens an enumeration under a given resource and reads entries in batches
 * into one unmanaged buffer. It converts each entry to a NetResource and adds a GenericNode or
 * HostNode to the parent without displaying it. Errors are traced and swallowed, so the parent
 * keeps whatever nodes were added before a failure.
 */
using System;
using System.Runtime.InteropServices;
using Fenvovo.ClientAce.OpcCmn;
using System.Diagnostics;

namespace Fenvovo.ClientAce.BrowseControls
{
	internal class COMServer : Server
	{
        #region Public Properties

        /// <summary>
        /// Only the getter is overridden. Setting DisplayName still goes through the base setter to
        /// Name, while reading it returns the ProgID from the URL.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return m_Url.ProgID;
            }
        }

        /// <summary>
        /// For ProgID "Srv.1" on host "pc1" this gives "Srv.1@pc1"; m_Url must be set for either
        /// name to be read.
        /// </summary>
        public override string DisplayNameWithHost
        {
            get
            {
                return DisplayName + "@" + m_Url.HostName;
            }
        }

        #endregion

        public COMServer(TreeNodeBase parent, OpcUrl opcUrl, int imageIndex, bool browseChildren, bool browseStatus, bool browseCapabilities, bool isRebrowsable, IBrowseAPI api)
            : base(parent, opcUrl, imageIndex, browseChildren, browseStatus, browseCapabilities, isRebrowsable, api)
        {
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "COMServer::COMServer", "treeNodeBase: {0}, url: {1}, imageIndex: {2}, browseChildren: {3}, browseStatus: {4}, browseCapabilities: {5}, isRebrowsable: {6}", parent == null ? "" : parent.Name, opcUrl.Url, imageIndex.ToString(), browseChildren.ToString(), browseStatus.ToString(), browseCapabilities.ToString(), isRebrowsable.ToString());
            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "COMServer::COMServer");
        }
	}

	/// <summary>
	/// Adds only tracing to COMServer and otherwise behaves the same.
	/// </summary>
	internal class COMServerEx : COMServer
	{
        public COMServerEx(TreeNodeBase parent, OpcUrl opcUrl, int imageIndex, bool browseChildren, bool browseStatus, bool browseCapabilities, bool isRebrowsable, IBrowseAPI api)
            : base(parent, opcUrl, imageIndex, browseChildren, browseStatus, browseCapabilities, isRebrowsable, api)
        {
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "COMServerEx::COMServerEx", "treeNodeBase: {0}, url: {1}, imageIndex: {2}, browseChildren: {3}, browseStatus: {4}, browseCapabilities: {5}, isRebrowsable: {6}", parent == null ? "" : parent.Name, opcUrl.Url, imageIndex.ToString(), browseChildren.ToString(), browseStatus.ToString(), browseCapabilities.ToString(), isRebrowsable.ToString());
            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "COMServerEx::COMServerEx");
        
        }
	}
    internal class WNetEnumWrapper
    {

        #region Interop declarations

        /// <summary>
        /// Win32 error codes for the network functions; success is zero.
        /// </summary>
        public enum NetError
        {
            NERR_Success = 0,
            ERROR_MORE_DATA = 234,
            ERROR_NO_BROWSER_SERVERS_FOUND = 6118,
            ERROR_INVALID_LEVEL = 124,
            ERROR_ACCESS_DENIED = 5,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_NOT_ENOUGH_MEMORY = 8,
            ERROR_NETWORK_BUSY = 54,
            ERROR_BAD_NETPATH = 53,
            ERROR_NO_NETWORK = 1222,
            ERROR_INVALID_HANDLE_STATE = 1609,
            ERROR_EXTENDED_ERROR = 1208,
        }
        /// <summary>
        /// The field order follows the Win32 NETRESOURCE structure, so Marshal.PtrToStructure can
        /// read entries straight out of the enumeration buffer.
        /// </summary>
        public struct NetResource
        {
            public ResourceScope dwScope;
            public ResourceType dwType;
            public ResourceDisplayType dwDisplayType;
            public ResourceUsage dwUsage;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpLocalName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpRemoteName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpComment;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpProvider;

            NetResource(int i)
            {
                dwScope = 0;
                dwDisplayType = ResourceDisplayType.RESOURCEDISPLAYTYPE_GENERIC;
                dwType = ResourceType.RESOURCETYPE_ANY;
                dwUsage = 0;
                lpLocalName = lpRemoteName = lpComment = lpProvider = string.Empty;
            }
        }

        /// <summary>
        /// With CharSet.Auto these imports bind to the Unicode entry points on current Windows,
        /// matching the LPTStr string fields in NetResource.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        public static extern int WNetEnumResource(IntPtr hEnum, ref int lpcCount, IntPtr lpBuffer, ref int lpBufferSize);
        /// <summary>
        /// lpNetResource is marshalled AsAny, so either a NetResource value or null can be passed
        /// as the container to start from.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        public static extern int WNetOpenEnum(ResourceScope dwScope, ResourceType dwType, ResourceUsage dwUsage,
            [In, MarshalAs(UnmanagedType.AsAny)] object lpNetResource, out IntPtr lphEnum);
        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        public static extern int WNetCloseEnum(IntPtr hEnum);

        public enum ResourceScope
        {
            RESOURCE_CONNECTED = 0x00000001,
            RESOURCE_GLOBALNET = 0x00000002,
            RESOURCE_REMEMBERED = 0x00000003,
            RESOURCE_RECENT = 0x00000004,
            RESOURCE_CONTEXT = 0x00000005
        }

        public enum ResourceType
        {
            RESOURCETYPE_ANY = 0x00000000,
            RESOURCETYPE_DISK = 0x00000001,
            RESOURCETYPE_PRINT = 0x00000002,
            RESOURCETYPE_RESERVED = 0x00000008,
        }

        public enum ResourceDisplayType
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,
            RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,
            RESOURCEDISPLAYTYPE_SERVER = 0x00000002,
            RESOURCEDISPLAYTYPE_SHARE = 0x00000003,
            RESOURCEDISPLAYTYPE_FILE = 0x00000004,
            RESOURCEDISPLAYTYPE_GROUP = 0x00000005,
            RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,
            RESOURCEDISPLAYTYPE_ROOT = 0x00000007,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,
            RESOURCEDISPLAYTYPE_TREE = 0x0000000A,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000B,
        }

        public enum ResourceUsage
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            RESOURCEUSAGE_SIBLING = 0x00000008,
            RESOURCEUSAGE_ATTACHED = 0x00000010,
            /// <summary>
            /// ALL combines connectable, container and attached: 0x1 | 0x2 | 0x10 = 0x13.
            /// </summary>
            RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED),
        }

        #endregion

        /// <summary>
        /// o is the container to start from and is passed straight to the native call. categories
        /// is handed unchanged to each HostNode created.
        /// </summary>
        public void WNetOpenEnum(object o, TreeNodeBase parent, ServerCategory[] categories)
        {
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "WNetOpenEnum::WNetOpenEnum");
            IntPtr hEnum = IntPtr.Zero;
            IntPtr lpBuff = IntPtr.Zero;
            try
            {
                // Global scope with any type and all usages lists both containers and connectable
                // entries under o. A nonzero result returns before any buffer is allocated.
                int result = WNetOpenEnum(ResourceScope.RESOURCE_GLOBALNET, ResourceType.RESOURCETYPE_ANY, ResourceUsage.RESOURCEUSAGE_ALL, o, out hEnum);

                if (result != 0)
                    return;

                int iNameCount;
                // One 16 KB buffer (0x4000 bytes) is reused for every batch.
                int iBuffSize = 0x4000;
                lpBuff = System.Runtime.InteropServices.Marshal.AllocHGlobal(iBuffSize);

                while (true)
                {
                    // Both values are reset on each pass because the call writes back through
                    // them. A count of -1 asks for as many entries as fit, and the size must again
                    // state the full buffer.
                    iNameCount = -1;
                    iBuffSize = 0x4000;
                    result = WNetEnumResource(hEnum, ref iNameCount, lpBuff, ref iBuffSize);

                    // The loop ends on any nonzero result, including the code for no more items,
                    // or when a batch returns no entries.
                    if (result != 0 || iNameCount < 1)
                        break;

                    NetResource net;
                    // Entries lie back to back from the start of the buffer, so the pointer
                    // advances by the size of NetResource after each one. PtrToStructure copies
                    // the strings each entry points to into managed strings.
                    long pStruct = lpBuff.ToInt64();

                    for (int i = 0; i < iNameCount; i++)
                    {
                        net = (NetResource)System.Runtime.InteropServices.Marshal.PtrToStructure(new System.IntPtr(pStruct), typeof(NetResource));

                        string sName = net.lpRemoteName;
                        // UNC names lose their two leading backslashes, so \\PC1 becomes PC1;
                        // other names pass unchanged.
                        if (sName.StartsWith(@"\\"))
                            sName = sName.Substring(2, sName.Length - 2);

                        // Network and domain containers become expandable GenericNodes browsed
                        // through NetAPI, and each keeps its NetResource in Tag. Servers become
                        // HostNodes. Other display types, such as shares, are skipped, but the
                        // pointer still advances past them.
                        if (net.dwDisplayType == ResourceDisplayType.RESOURCEDISPLAYTYPE_NETWORK)     // Network Node
                        {
                            GenericNode networkNode = new GenericNode(parent, sName, Resources.ICON_NET, true, true, APIManager.NetAPI);
                            networkNode.Tag = net;
                            // Added with showInTree false, so the child sits in Children but is
                            // not displayed until SetChildrenVisible runs.
                            parent.AddChild(networkNode, false);
                        }
                        else if (net.dwDisplayType == ResourceDisplayType.RESOURCEDISPLAYTYPE_DOMAIN)  // Workgroup Node
                        {
                            GenericNode workgroupNode = new GenericNode(parent, sName, Resources.ICON_DOMAIN, true, true, APIManager.NetAPI);
                            workgroupNode.Tag = net;
                            parent.AddChild(workgroupNode, false);
                        }
                        else if (net.dwDisplayType == ResourceDisplayType.RESOURCEDISPLAYTYPE_SERVER) // Server Node
                        {
                            HostNode hostNode = new HostNode(parent, sName, Resources.ICON_NODE, true, true, APIManager.HostNodeAPI, categories);
                            parent.AddChild(hostNode, false);
                        }
                        pStruct += System.Runtime.InteropServices.Marshal.SizeOf(net);
                    }
                }
            }
            catch (Exception ex)
            {
                CustomTrace.GetInstance().TraceCode(CustomTrace.BrowseControls, TraceEventType.Error, CustomTrace.NoEventId, "WNetOpenEnum::WNetOpenEnum", "{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}", ex.GetType().Name, ex.Message, ex.StackTrace, ex.InnerException == null ? string.Empty : ex.InnerException.GetType().Name, ex.InnerException == null ? string.Empty : ex.InnerException.Message, ex.InnerException == null ? string.Empty : ex.InnerException.StackTrace);
            }
            finally
            {
                // The buffer is allocated right after the enumeration opened, so both are released
                // together, after a failure in the loop too.
                if (lpBuff != IntPtr.Zero)
                {
                    WNetCloseEnum(hEnum);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(lpBuff);
                }
            }
            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "WNetOpenEnum::WNetOpenEnum");
        }
    }
}
