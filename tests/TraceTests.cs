using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Fenvovo.ClientAce.BrowseControls;
using Xunit;

namespace BrowseControls.Tests
{
    public class TraceTests
    {
        [Fact]
        public void ShippedConfigurationTracesToFileAndOutputWindowWithinTheLevel()
        {
            CustomTrace trace = CustomTrace.GetInstance();
            foreach (TraceSource source in new[] { CustomTrace.BrowseControls, CustomTrace.OpcConnector, CustomTrace.Common })
            {
                Assert.NotNull(source.Switch);
                Assert.Contains(source.Listeners.Cast<TraceListener>(), listener => listener is DebugTraceListener);
                Assert.Contains(source.Listeners.Cast<TraceListener>(), listener => listener is FileTraceListener);
            }
            List<TraceEventArgs> shown = new List<TraceEventArgs>();
            trace.SetOutputWindow((sender, args) => shown.Add(args));
            string text = "traced " + Guid.NewGuid();

            CustomTrace.BrowseControls.TraceEvent(TraceEventType.Error, 1, text);
            trace.SetTraceLevel(SourceLevels.All, SourceLevels.All, SourceLevels.All);
            new ClientAceItemBrowser().AddServer("opcda://localhost/" + text.Substring(7));
            trace.SetTraceLevel(SourceLevels.Off, SourceLevels.Error, SourceLevels.Verbose);
            CustomTrace.BrowseControls.TraceEvent(TraceEventType.Error, 1, text + " when off");
            SourceLevels browse, connector, common;
            trace.GetTraceLevel(out browse, out connector, out common);
            trace.SetTraceLevel(SourceLevels.Warning, SourceLevels.Warning, SourceLevels.Warning);

            Assert.Equal(new[] { SourceLevels.Off, SourceLevels.Error, SourceLevels.Verbose }, new[] { browse, connector, common });
            Assert.Single(shown, args => args.Text.Contains(text) && args.Category == "Error");
            Assert.Single(shown, args => args.Text.EndsWith("Verbose: 0 : > OPCItemBrowser::AddServer Server: opcda://localhost/" + text.Substring(7)));
            Assert.Single(shown, args => args.Text.EndsWith("Verbose: 0 : < OPCItemBrowser::AddServer"));
            Assert.DoesNotContain(shown, args => args.Text.Contains("when off"));
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fenvovo.ClientAce.BrowseControls.log"));
            Assert.Contains(text, log);
            Assert.Contains("> OPCItemBrowser::AddServer Server: opcda://localhost/" + text.Substring(7), log);
            Assert.DoesNotContain(text + " when off", log);
        }

        [Fact]
        public void FilePastMaxTraceSizeRollsIntoAtMostMaxBackfiles()
        {
            string config = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fenvovo.ClientAce.BrowseControls.config"))
                .Replace("maxTraceSize=\"1048576\" maxBackfiles=\"5\"", "maxTraceSize=\"300\" maxBackfiles=\"2\"");
            string folder = RunInOwnDomain(config, "TraceMany");

            string log = Path.Combine(folder, "Fenvovo.ClientAce.BrowseControls.log");
            Assert.True(File.Exists(log + ".1") && File.Exists(log + ".2"));
            Assert.False(File.Exists(log + ".3"));
            Assert.True(new FileInfo(log).Length <= 300 && new FileInfo(log + ".1").Length <= 300);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MalformedOrMissingConfigurationLeavesTracingOffAndTheControlsWorking()
        {
            Directory.Delete(RunInOwnDomain("<configuration><sharedListeners>", "ControlsWithoutTracing"), true);
            Directory.Delete(RunInOwnDomain(null, "ControlsWithoutTracing"), true);
        }

        /// <summary>
        /// Runs a check in a new application domain over a copy of the library, whose trace
        /// configuration is the given text (none for null), so CustomTrace parses it afresh.
        /// </summary>
        private static string RunInOwnDomain(string config, string check)
        {
            string folder = Path.Combine(Path.GetTempPath(), "tracetest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                if (!file.EndsWith(".log")) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            File.Delete(Path.Combine(folder, "Fenvovo.ClientAce.BrowseControls.config"));
            if (config != null) File.WriteAllText(Path.Combine(folder, "Fenvovo.ClientAce.BrowseControls.config"), config);

            AppDomain domain = AppDomain.CreateDomain(check, null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                domain.DoCallBack((CrossAppDomainDelegate)Delegate.CreateDelegate(typeof(CrossAppDomainDelegate), typeof(TraceTests).GetMethod(check)));
                Assert.Equal("ok", domain.GetData("result"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
            return folder;
        }

        public static void TraceMany()
        {
            CustomTrace.GetInstance();
            for (int i = 0; i < 20; i++)
            {
                CustomTrace.BrowseControls.TraceEvent(TraceEventType.Error, i, "line " + i);
            }
            AppDomain.CurrentDomain.SetData("result", "ok");
        }

        public static void ControlsWithoutTracing()
        {
            CustomTrace trace = CustomTrace.GetInstance();
            ClientAceItemBrowser browser = new ClientAceItemBrowser();
            browser.AddServer("opcda://localhost/StandIn.DaServer.1");
            trace.SetOutputWindow((sender, args) => { });
            trace.SetTraceLevel(SourceLevels.All, SourceLevels.All, SourceLevels.All);
            SourceLevels browse, connector, common;
            trace.GetTraceLevel(out browse, out connector, out common);
            bool off = CustomTrace.BrowseControls == null && CustomTrace.OpcConnector == null && CustomTrace.Common == null
                && browse == SourceLevels.Off && connector == SourceLevels.Off && common == SourceLevels.Off;
            AppDomain.CurrentDomain.SetData("result", off && browser.Servers.Length == 1 ? "ok" : "tracing on or no server");
        }
    }
}
