using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.ApplicationInsights.Extensibility;
using Nuggets.Analytics;

namespace Example
{
    // Sends one item of each kind to the ingestion address on the command line, such as the stub's
    // http://127.0.0.1:5080/v2/track.
    public static class Program
    {
        public static void Main(string[] args)
        {
            List<Tuple<string, string>> customProperties = new List<Tuple<string, string>> { Tuple.Create("Edition", "Example") };
            ApplicationInsightsAnalyzer analyzer = new ApplicationInsightsAnalyzer("00000000-0000-0000-0000-000000000000", "1.2.3", false, customProperties);
            TelemetryConfiguration.Active.TelemetryChannel.EndpointAddress = args[0];

            IAnalyzer analytics = analyzer;
            analytics.TrackEvent("Open", "File", "Toolbar", 3);
            analytics.TrackContentView(new Uri("http://example.org/help"), "Help", "Getting started");
            analytics.TrackException(new InvalidOperationException("Example failure"));
            analytics.TrackScreenView("MainWindow");
            analytics.TrackSocial("Share", "Twitter", "http://example.org/post");
            analytics.TrackTimedEvent("Startup", "LoadTime", TimeSpan.FromSeconds(1.5));
            analytics.TrackMetric("Files", "OpenFiles", 4, 9, 1, 3);
            analytics.TrackTrace("Example finished", TraceEventType.Information);

            analyzer.Dispose();
            // The channel sends in the background: a program that exits at once loses the batch.
            Thread.Sleep(5000);
        }
    }
}
