/*
 * Checks what ApplicationInsightsAnalyzer sends by putting a recording channel into the
 * process-wide active configuration right after each analyzer is built. The tests then read the
 * recorded items in the order they were sent. Make asserts that a ServerTelemetryChannel is active
 * before the swap, so each test has to construct its analyzer first. Each test fetches an item
 * through Item, which also checks its exact telemetry type, then compares the names, properties,
 * metrics and severities the analyzer filled in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Xunit;

// TelemetryConfiguration.Active is shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nuggets.Analytics.Tests
{
    public class ApplicationInsightsAnalyzerTests
    {
        // Takes the Active slot that the analyzer's TelemetryClient sends through.
        private class RecordingChannel : ITelemetryChannel
        {
            /// <summary>
            /// Items are kept in send order, so index 0 holds the first call's item and index 1 the
            /// second's.
            /// </summary>
            public List<ITelemetry> Items = new List<ITelemetry>();
            /// <summary>
            /// Counts Flush calls so the Dispose test can check how many times the channel was
            /// flushed.
            /// </summary>
            public int Flushes;
            public bool? DeveloperMode { get; set; }
            public string EndpointAddress { get; set; }
            public void Send(ITelemetry item) { Items.Add(item); }
            public void Flush() { Flushes++; }
            public void Dispose() { }
        }

        /// <summary>
        /// xUnit creates a new test-class instance for every test, so each test starts with an
        /// empty recorder.
        /// </summary>
        private RecordingChannel channel = new RecordingChannel();

        private static List<Tuple<string, string>> Custom(string key, string value)
        {
            return new List<Tuple<string, string>> { Tuple.Create(key, value) };
        }

        /// <summary>
        /// This assertion passes even after an earlier test left a recorder active, which shows
        /// that construction installs a ServerTelemetryChannel; the swap must therefore follow the
        /// constructor.
        /// </summary>
        private ApplicationInsightsAnalyzer Make(List<Tuple<string, string>> customProperties = null)
        {
            ApplicationInsightsAnalyzer analyzer = new ApplicationInsightsAnalyzer("key", "1.2.3", false, customProperties);
            Assert.IsType<ServerTelemetryChannel>(TelemetryConfiguration.Active.TelemetryChannel);
            TelemetryConfiguration.Active.TelemetryChannel = channel;
            return analyzer;
        }

        /// <summary>
        /// Fails unless the item at index is exactly of type T; an index past the recorded count
        /// throws instead of returning.
        /// </summary>
        private T Item<T>(int index = 0)
        {
            return Assert.IsType<T>(channel.Items[index]);
        }

        [Fact]
        public void ScreenViewCarriesTheContext()
        {
            Make(Custom("Edition", "Pro")).TrackScreenView("Main");
            PageViewTelemetry item = Item<PageViewTelemetry>();
            Screen screen = Screen.PrimaryScreen;
            Assert.Equal("Main", item.Name);
            // Both ids must be 64 lowercase hex characters, the shape Hash produces from a SHA-256
            // digest.
            Assert.Matches("^[0-9a-f]{64}$", item.Context.User.Id);
            Assert.Matches("^[0-9a-f]{64}$", item.Context.Cloud.RoleInstance);
            // Width, height and bit depth are joined with x, so a 1920 by 1080 screen at 32 bits
            // gives 1920x1080x32.
            Assert.Equal(string.Format("{0}x{1}x{2}", screen.Bounds.Width, screen.Bounds.Height, screen.BitsPerPixel), item.Properties["ScreenResolution"]);
            // The expected text uses the platform name and the version in parentheses, not the
            // registry's product name.
            Assert.Equal(string.Format("{0} ({1})", System.Environment.OSVersion.Platform, System.Environment.OSVersion.Version), item.Context.Device.OperatingSystem);
            // The version given to the constructor goes into Component.Version, and the
            // constructor's custom pair appears as a property of the item.
            Assert.Equal(new[] { "1.2.3", "Pro" }, new[] { item.Context.Component.Version, item.Properties["Edition"] });
        }

        [Fact]
        public void TrackEventSendsValueOnlyWhenGiven()
        {
            IAnalyzer analyzer = Make();
            // The per-call Label pair replaces the Label taken from the label argument, so
            // Properties["Label"] is Menu rather than Toolbar.
            analyzer.TrackEvent("Open", "File", "Toolbar", 3, customProperties: Custom("Label", "Menu"));
            analyzer.TrackEvent("Close", "File", "Menu", nonInteraction: true);
            EventTelemetry open = Item<EventTelemetry>();
            // UserAction is the inverse of nonInteraction: the default false gives "True", and
            // true gives "False".
            Assert.Equal(new[] { "File", "Menu", "True" }, new[] { open.Properties["Category"], open.Properties["Label"], open.Properties["UserAction"] });
            Assert.Equal(3, open.Metrics["Value"]);
            Assert.Equal("False", Item<EventTelemetry>(1).Properties["UserAction"]);
            // With no value passed, no Value metric is added, so Metrics stays empty.
            Assert.Empty(Item<EventTelemetry>(1).Metrics);
        }

        [Fact]
        public void TrackContentViewSendsARequest()
        {
            // A content view arrives as a RequestTelemetry: the title becomes Name, and the
            // description, path and host become properties.
            Make().TrackContentView(new Uri("http://example.org/help"), "Help", "Intro", "/help", "example.org");
            RequestTelemetry item = Item<RequestTelemetry>();
            Assert.Equal(new Uri("http://example.org/help"), item.Url);
            Assert.Equal(new[] { "Help", "Intro", "/help", "example.org" }, new[] { item.Name, item.Properties["Description"], item.Properties["Path"], item.Properties["HostName"] });
        }

        [Fact]
        public void TrackExceptionMarksHandling()
        {
            IAnalyzer analyzer = Make();
            analyzer.TrackException("Disk full", true);
            analyzer.TrackException(new InvalidOperationException("Bad"), customProperties: Custom("Step", "Save"));
            ExceptionTelemetry description = Item<ExceptionTelemetry>();
            ExceptionTelemetry exception = Item<ExceptionTelemetry>(1);
            // The string overload sends HandledAt "0", while the Exception overload without
            // unhandled sends "1" at Error severity.
            Assert.Equal(new[] { "Disk full", "0" }, new[] { description.Exception.Message, description.Properties["HandledAt"] });
            Assert.Equal(SeverityLevel.Critical, description.SeverityLevel);
            Assert.Equal(new[] { "1", "Save" }, new[] { exception.Properties["HandledAt"], exception.Properties["Step"] });
            Assert.Equal(SeverityLevel.Error, exception.SeverityLevel);
        }

        [Fact]
        public void TrackSocialSendsAnEvent()
        {
            Make().TrackSocial("Share", "Twitter", "http://example.org/post");
            EventTelemetry item = Item<EventTelemetry>();
            Assert.Equal(new[] { "Share", "Twitter", "http://example.org/post" }, new[] { item.Name, item.Properties["Network"], item.Properties["Target"] });
        }

        [Fact]
        public void TrackTimedEventSendsMilliseconds()
        {
            Make().TrackTimedEvent("Startup", "Load", TimeSpan.FromSeconds(1.5), "Cold");
            MetricTelemetry item = Item<MetricTelemetry>();
            // 1.5 seconds is sent as 1500 milliseconds in Sum, and the variable becomes the
            // metric's Name.
            Assert.Equal(1500, item.Sum);
            Assert.Equal(new[] { "Load", "Startup", "Cold" }, new[] { item.Name, item.Properties["Category"], item.Properties["Label"] });
        }

        [Fact]
        public void TrackMetricSendsBothForms()
        {
            IAnalyzer analyzer = Make();
            analyzer.TrackMetric("Files", "Open", 4, 9, 1, 3);
            analyzer.TrackMetric("Files", "Saved", 2, Custom("Kind", "Auto"));
            MetricTelemetry open = Item<MetricTelemetry>();
            // The four numeric arguments map in order to Sum, Max, Min and Count.
            Assert.Equal(new double?[] { 4, 9, 1, 3 }, new[] { open.Sum, open.Max, open.Min, open.Count });
            Assert.Equal("Files", open.Properties["Category"]);
            Assert.Equal("Auto", Item<MetricTelemetry>(1).Properties["Kind"]);
        }

        [Fact]
        public void TrackTraceMapsLevelsAndOthersToVerbose()
        {
            IAnalyzer analyzer = Make();
            analyzer.TrackTrace("Low disk", TraceEventType.Warning);
            analyzer.TrackTrace("Begin", TraceEventType.Start);
            Assert.Equal(SeverityLevel.Warning, Item<TraceTelemetry>().SeverityLevel);
            Assert.Equal(SeverityLevel.Verbose, Item<TraceTelemetry>(1).SeverityLevel);
        }

        [Fact]
        public void DisposeFlushesAndEndsTracking()
        {
            ApplicationInsightsAnalyzer analyzer = Make();
            // The exception is expected to escape this call and still be recorded as an unhandled
            // ExceptionTelemetry.
            Assert.Throws<InvalidOperationException>(() => Application.OnThreadException(new InvalidOperationException("Boom")));
            Assert.Equal("0", Item<ExceptionTelemetry>().Properties["HandledAt"]);
            analyzer.Dispose();
            // Expects exactly two Flush calls on the recorder by the time Dispose returns.
            Assert.Equal(2, channel.Flushes);
            // After Dispose, tracking throws NullReferenceException, so a disposed analyzer can't
            // be used again.
            Assert.Throws<NullReferenceException>(() => analyzer.TrackScreenView("Main"));
        }
    }
}
