using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Xml;

namespace Fenvovo.ClientAce.BrowseControls
{
    /// <summary>
    /// This class provides an caching mechanism for the tracesources.
    /// </summary>
    [ToolboxItem(false)]
    public class CustomTrace
    {
        #region static declarations

        // The singleton static instance of the class
        private static CustomTrace m_Instance;

        // Caps the length of the function names in the tracelogs
        private const int maxFunctionNameLength = 40;

        private static TraceSource tsBrowseControls =
            new TraceSource("BrowseControls");

        private static TraceSource tsOpcConnector =
            new TraceSource("OpcConnector");

        private static TraceSource tsCommon =
            new TraceSource("Common");

        private const string functionEntry = "> ";
        private const string functionExit = "< ";
        private const string functionNone = "  ";
        private const string csConfigExtension = "config";

        // The event id for traces that have none of their own.
        public const int NoEventId = 0;
        #endregion

        #region Private member variables

        private readonly Dictionary<string, TraceListener> m_Listeners = new Dictionary<string, TraceListener>();

        private SourceSwitch ssBrowseControls;
        private SourceSwitch ssOpcConnector;
        private SourceSwitch ssCommon;
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomTrace"/> class.
        /// </summary>
        private CustomTrace()
        {
            ParseXml();
        }
        #endregion Constructor

        #region ParseXml
        /// <summary>
        /// Parses a XML configuration file. This file can be
        /// used to change the TraceLevel or to enable and
        /// disable specific trace sources.
        /// </summary>
        private void ParseXml()
        {
            // Any exception while reading or applying the configuration lands in the catch below,
            // which nulls all three static trace sources. After that the BrowseControls,
            // OpcConnector and Common properties return null, so every caller must pass them
            // through a null check, as the trace hooks, SetTraceLevel, GetTraceLevel and
            // SetOutputWindow do.
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                // With no resolver set, Load does not fetch external DTDs or entities referenced
                // by the configuration file.
                xmlDocument.XmlResolver = null;

                string ownAssemblyName = Assembly.GetExecutingAssembly().Location;

                // The configuration file sits beside this library and shares its name, with the
                // extension swapped. For example, a library at C:\App\Lib.dll is configured by
                // C:\App\Lib.config, not by the host application's config file.
                string configFilename = System.IO.Path.ChangeExtension(ownAssemblyName, csConfigExtension);

                // A missing or malformed file throws here, and the catch then disables all
                // tracing.
                xmlDocument.Load(configFilename);

                #region sharedListeners
                XmlNodeList listenerNodes = xmlDocument.GetElementsByTagName("sharedListeners");

                // Returning early leaves switches and sources unconfigured, because the sections
                // are processed strictly in the order listeners, switches, sources. A later
                // section is never read when an earlier one is absent.
                if (listenerNodes.Count == 0)
                {
                    return;
                }

                // Only the first sharedListeners element is used. Any further ones in the document
                // are ignored.
                foreach (XmlNode node in listenerNodes[0].ChildNodes)
                {
                    if (node is XmlComment)
                    {
                        continue;
                    }

                    // Elements without a name attribute, and whitespace or text nodes whose
                    // Attributes is null, must not reach the lookups below. A node with null
                    // Attributes would throw here and disable tracing.
                    string name = node.Attributes["name"] == null ? "" : node.Attributes["name"].Value;

                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    if (name == "DebugListener")
                    {
                        // Dictionary.Add throws on a duplicate key, so a second listener named
                        // DebugListener or FileListener aborts parsing and disables all tracing.
                        m_Listeners.Add(name, new DebugTraceListener());
                    }

                    if (name == "FileListener")
                    {
                        string fileName = node.Attributes["initializeData"] == null ? "" : node.Attributes["initializeData"].Value;

                        // A FileListener without initializeData is skipped entirely. Any source
                        // that later names FileListener then gets no listener for it from
                        // GetListenerByName.
                        if (fileName == "")
                        {
                            continue;
                        }

                        string size = node.Attributes["maxTraceSize"] == null ? "" : node.Attributes["maxTraceSize"].Value;
                        string files = node.Attributes["maxBackfiles"] == null ? "" : node.Attributes["maxBackfiles"].Value;

                        FileTraceListener fileTraceListener = new FileTraceListener(fileName);

                        long fileSize;

                        // The size and back-file limits are copied onto the listener only when
                        // they parse as whole numbers. For example, "1048576" is kept, while "1MB"
                        // is silently dropped and the listener keeps its own default.
                        if (node.Attributes["maxTraceSize"] != null && long.TryParse(size, out fileSize))
                        {
                            fileTraceListener.Attributes["maxTraceSize"] = size;
                        }

                        long backFileCount;

                        if (node.Attributes["maxBackfiles"] != null && long.TryParse(files, out backFileCount))
                        {
                            fileTraceListener.Attributes["maxBackfiles"] = files;
                        }
                        m_Listeners.Add(name, fileTraceListener);
                    }
                }

                #endregion

                #region switches
                XmlNodeList switchNodes = xmlDocument.GetElementsByTagName("switches");

                if (switchNodes.Count == 0)
                {
                    return;
                }

                foreach (XmlNode node in switchNodes[0].ChildNodes)
                {
                    if (node is XmlComment)
                    {
                        continue;
                    }

                    // Unlike the listener loop, this assumes every non-comment child has both name
                    // and value attributes. A missing one throws and disables tracing. An unknown
                    // switch name is ignored.
                    if (node.Attributes["name"].Value == "BrowserSwitch")
                    {
                        // The value string is passed to SourceSwitch as its default level, such as
                        // "Verbose" or "Off".
                        ssBrowseControls = new SourceSwitch(
                            "BrowserSwitch",
                            node.Attributes["value"].Value);
                    }

                    if (node.Attributes["name"].Value == "ConnectorSwitch")
                    {
                        ssOpcConnector = new SourceSwitch(
                            "ConnectorSwitch",
                            node.Attributes["value"].Value);
                    }

                    if (node.Attributes["name"].Value == "CommonSwitch")
                    {
                        ssCommon = new SourceSwitch(
                            "CommonSwitch",
                            node.Attributes["value"].Value);
                    }
                }
                #endregion

                #region sources
                XmlNodeList sourceNodes = xmlDocument.GetElementsByTagName("sources");

                if (sourceNodes.Count == 0)
                {
                    return;
                }

                foreach (XmlNode node in sourceNodes[0].ChildNodes)
                {
                    if (node is XmlComment)
                    {
                        continue;
                    }

                    // An unknown source name yields null; that source is skipped.
                    TraceSource source = GetSourceByName(node.Attributes["name"].Value);
                    if (source == null)
                    {
                        continue;
                    }

                    // An unknown switch name, or a switch absent from the switches section, yields
                    // null; the source then keeps its own switch.
                    SourceSwitch sourceSwitch = GetSwitchByName(node.Attributes["switchName"].Value);
                    if (sourceSwitch != null)
                    {
                        source.Switch = sourceSwitch;
                    }

                    // A source without a child element gets no listeners; the later sources are
                    // still configured.
                    if (node.ChildNodes.Count == 0 || node.ChildNodes[0] == null)
                    {
                        continue; 
                    }

                    // Only the first child of each source is taken as its listeners list, so a
                    // comment or other node placed first hides the real listeners.
                    foreach (XmlNode listenerNode in node.ChildNodes[0].ChildNodes)
                    {
                        if (listenerNode is XmlComment)
                        {
                            continue;
                        }

                        // Naming a listener that was never added to the dictionary, such as a
                        // skipped FileListener, gives null, so it is left out.
                        TraceListener listener = GetListenerByName(listenerNode.Attributes["name"].Value);

                        if (listener != null)
                        {
                            source.Listeners.Add(listener);
                        }
                    }
                }
                #endregion
            }
            catch
            {
                // Nulling the sources is the signal that tracing is off. The trace hooks,
                // SetTraceLevel, GetTraceLevel and SetOutputWindow check for null.
                tsBrowseControls = null;
                tsCommon = null;
                tsOpcConnector = null;

            }
        }
        #endregion
        #region utility methods
        private SourceSwitch GetSwitchByName(string name)
        {
            switch (name)
            {
                case "BrowserSwitch":
                    return ssBrowseControls;
                case "ConnectorSwitch":
                    return ssOpcConnector;
                case "CommonSwitch":
                    return ssCommon;
                default:
                    return null;
            }
        }
        private TraceListener GetListenerByName(string name)
        {
            TraceListener listener;
            switch (name)
            {
                case "DebugListener":
                case "FileListener":
                    // A listener that was not created during parsing gives null, as an
                    // unrecognised name does.
                    m_Listeners.TryGetValue(name, out listener);
                    return listener;
                default:
                    return null;
            }
        }
        private static TraceSource GetSourceByName(string name)
        {
            switch (name)
            {
                case "BrowseControls":
                    return tsBrowseControls;
                case "OpcConnector":
                    return tsOpcConnector;
                case "Common":
                    return tsCommon;
                default:
                    return null;
            }
        }
        #endregion
        #region public methods / properties
        /// <summary>
        /// Returns an instance which offers trace service.
        /// This is the only way to get a CustomTrace object.
        /// </summary>
        /// <returns>CustomTrace instance</returns>
        public static CustomTrace GetInstance()
        {
            // The instance is created lazily without locking, so concurrent first calls from
            // different threads may each parse the file.
            if (m_Instance == null)
            {
                m_Instance = new CustomTrace();
            }
            return m_Instance;
        }

        public static TraceSource BrowseControls
        {
            get
            {
                return tsBrowseControls;
            }
        }

        public static TraceSource OpcConnector
        {
            get
            {
                return tsOpcConnector;
            }
        }

        public static TraceSource Common
        {
            get
            {
                return tsCommon;
            }
        }

        /// <summary>
        /// Trace hook for a function call.
        /// Function names longer than 40 characters are truncated.
        /// </summary>
        /// <param name="ts">Caller trace source enumeration identifier</param>
        /// <param name="type">Error type</param>
        /// <param name="id">Error id</param>
        /// <param name="function">Function name</param>
        public void TraceCode(TraceSource ts, TraceEventType type, int id, string function)
        {
            // Each hook normalises the function name (null becomes empty and names over 40
            // characters are cut to the first 40), then writes one event to the source.
            if (ts != null)
            {
                if (function == null) function = String.Empty;
                else if (function.Length > maxFunctionNameLength) function = function.Substring(0, maxFunctionNameLength);
                WriteTrace(ts, type, id, functionNone, function, null, null);
            }
        }
        public void TraceCode(TraceSource ts, TraceEventType type, int id, string function, string msg)
        {
            if (ts != null)
            {
                if (function == null) function = String.Empty;
                else if (function.Length > maxFunctionNameLength) function = function.Substring(0, maxFunctionNameLength);
                WriteTrace(ts, type, id, functionNone, function, msg, null);
            }
        }
        /// <summary>
        /// Trace hook with formatting arguments
        /// </summary>
        /// <param name="ts">Trace source</param>
        /// <param name="type">Error type</param>
        /// <param name="id">Error id</param>
        /// <param name="function">Function name</param>
        /// <param name="format">Format string</param>
        /// <param name="args">Args to format</param>
        public void TraceCode(TraceSource ts, TraceEventType type, int id, string function, string format, params object[] args)
        {
            if (ts != null)
            {
                if (function == null) function = String.Empty;
                else if (function.Length > maxFunctionNameLength) function = function.Substring(0, maxFunctionNameLength);
                WriteTrace(ts, type, id, functionNone, function, format, args);
            }
        }
        public void TraceCodeEntry(TraceSource ts, TraceEventType type, int id, string function)
        {
            if (ts != null)
            {
                if (function == null) function = String.Empty;
                else if (function.Length > maxFunctionNameLength) function = function.Substring(0, maxFunctionNameLength);
                WriteTrace(ts, type, id, functionEntry, function, null, null);
            }
        }
        public void TraceCodeEntry(TraceSource ts, TraceEventType type, int id, string function, string msg)
        {
            if (ts != null)
            {
                if (function == null) function = String.Empty;
                else if (function.Length > maxFunctionNameLength) function = function.Substring(0, maxFunctionNameLength);
                WriteTrace(ts, type, id, functionEntry, function, msg, null);
            }
        }
        public void TraceCodeEntry(TraceSource ts, TraceEventType type, int id, string function, string format, params object[] args)
        {
            if (ts != null)
            {
                if (function == null) function = String.Empty;
                else if (function.Length > maxFunctionNameLength) function = function.Substring(0, maxFunctionNameLength);
                WriteTrace(ts, type, id, functionEntry, function, format, args);
            }
        }
        public void TraceCodeExit(TraceSource ts, TraceEventType type, int id, string function)
        {
            if (ts != null)
            {
                if (function == null) function = String.Empty;
                else if (function.Length > maxFunctionNameLength) function = function.Substring(0, maxFunctionNameLength);
                WriteTrace(ts, type, id, functionExit, function, null, null);
            }
        }
        public void TraceCodeExit(TraceSource ts, TraceEventType type, int id, string function, string msg)
        {
            if (ts != null)
            {
                if (function == null) function = String.Empty;
                else if (function.Length > maxFunctionNameLength) function = function.Substring(0, maxFunctionNameLength);
                WriteTrace(ts, type, id, functionExit, function, msg, null);
            }
        }
        public void TraceCodeExit(TraceSource ts, TraceEventType type, int id, string function, string format, params object[] args)
        {
            if (ts != null)
            {
                if (function == null) function = String.Empty;
                else if (function.Length > maxFunctionNameLength) function = function.Substring(0, maxFunctionNameLength);
                WriteTrace(ts, type, id, functionExit, function, format, args);
            }
        }
        /// <summary>
        /// Writes one event to the source: the prefix, the function name, then the message or the
        /// format, which the source's listeners fill in with the args (none for null).
        /// </summary>
        private static void WriteTrace(TraceSource ts, TraceEventType type, int id, string prefix, string function, string format, object[] args)
        {
            ts.TraceEvent(type, id, format == null ? prefix + function : prefix + function + " " + format, args);
        }
        /// <summary>
        /// Activates the trace for all message boxes
        /// </summary>
        /// <param name="TraceWritten">Trace writer for a message box</param>
        public void SetOutputWindow(EventHandler<TraceEventArgs> TraceWritten)
        {		
            // Handlers are attached only to notify listeners whose OutputWindowSet is false.
            // Calling this twice while that flag stays false subscribes the same handler twice.
            // With tracing off (the sources null) there is nothing to attach to.
            if (BrowseControls == null)
            {
                return;
            }
            foreach (TraceListener listener in BrowseControls.Listeners)
            {
                NotifyTraceListener notifyListener = listener as NotifyTraceListener;

                if (notifyListener != null && !notifyListener.OutputWindowSet)
                {
                    notifyListener.WriteTraceEvent += TraceWritten;
                }
            }
            foreach (TraceListener listener in OpcConnector.Listeners)
            {
                NotifyTraceListener notifyListener = listener as NotifyTraceListener;

                if (notifyListener != null && !notifyListener.OutputWindowSet)
                {
                    notifyListener.WriteTraceEvent += TraceWritten;
                }
            }
            foreach (TraceListener listener in Common.Listeners)
            {
                NotifyTraceListener notifyListener = listener as NotifyTraceListener;

                if (notifyListener != null && !notifyListener.OutputWindowSet)
                {
                    notifyListener.WriteTraceEvent += TraceWritten;
                }
            }
        }

        /// <summary>
        /// Sets the trace level for the different trace sources
        /// </summary>
        /// <param name="BrowseControlsLevel">Trace level for the browse controls</param>
        /// <param name="OpcConnectorLevel">Trace level for the OPC connector</param>
        /// <param name="CommonLevel">Trace level for common methods</param>
        public void SetTraceLevel(SourceLevels BrowseControlsLevel, SourceLevels OpcConnectorLevel, SourceLevels CommonLevel)
        {
            // With tracing off (the sources null) there is no level to set.
            if (tsBrowseControls == null)
            {
                return;
            }
            tsBrowseControls.Switch.Level = BrowseControlsLevel;
            tsOpcConnector.Switch.Level = OpcConnectorLevel;
            tsCommon.Switch.Level = CommonLevel;
        }

        /// <summary>
        /// Gets the current trace level for the trace sources used in the browse controls
        /// </summary>
        /// <param name="BrowseControlsLevel">Trace level for the browse controls</param>
        /// <param name="OpcConnectorLevel">Trace level for the OPC connector</param>
        /// <param name="CommonLevel">Trace level for common methods</param>
        public void GetTraceLevel(out SourceLevels BrowseControlsLevel, out SourceLevels OpcConnectorLevel, out SourceLevels CommonLevel)
        {
            // With tracing off (the sources null) every level is Off.
            if (tsBrowseControls == null)
            {
                BrowseControlsLevel = OpcConnectorLevel = CommonLevel = SourceLevels.Off;
                return;
            }
            BrowseControlsLevel = tsBrowseControls.Switch.Level;
            OpcConnectorLevel = tsOpcConnector.Switch.Level;
            CommonLevel = tsCommon.Switch.Level;	
        }
        #endregion
    }
}
