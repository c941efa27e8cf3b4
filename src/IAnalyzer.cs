/*
 * Declares the tracking calls that the example program and the tests make through
 * ApplicationInsightsAnalyzer; the tests check which telemetry type and fields each call they
 * exercise produces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Nuggets.Analytics
{
    /// <summary>
    /// The analytics contract that a caller holds; ApplicationInsightsAnalyzer sends it to Application Insights.
    /// </summary>
    public interface IAnalyzer
    {
        bool AllowUsageDataCollection { get; }

        void TrackEvent(string action, string category, string label, int? value = null, bool nonInteraction = false, List<Tuple<string, string>> customProperties = null);

        void TrackContentView(Uri documentLocation, string documentTitle, string contentDescription = null, string documentPath = null, string documentHostName = null);

        /// <summary>
        /// The tests expect this overload with isFatal true to send an ExceptionTelemetry at
        /// Critical severity with HandledAt "0".
        /// </summary>
        void TrackException(string description, bool isFatal = false);

        void TrackException(Exception e, bool isFatal = false, bool unhandled = false, List<Tuple<string, string>> customProperties = null);

        void TrackScreenView(string screenName);

        void TrackSocial(string action, string network, string target = null);

        void TrackTimedEvent(string category, string variable, TimeSpan timespan, string label = null);

        void TrackMetric(string category, string variable, double value, double? max = null, double? min = null, int? count = null);

        void TrackMetric(string category, string variable, double value, List<Tuple<string, string>> customProperties = null);

        /// <summary>
        /// The tests expect Warning to keep its level, and Start, which has no severity of its own,
        /// to become Verbose.
        /// </summary>
        void TrackTrace(string message, TraceEventType type);
    }
}
