/*
 * Sends application usage, errors, metrics and traces to Application Insights through one
 * TelemetryClient set up in the constructor. The constructor points the process-wide active
 * configuration at a ServerTelemetryChannel. It then fills the client context with the Hash
 * results of the user and machine names, a fresh session id, the OS, the screen and the UI
 * language. It also hooks WinForms thread exceptions, unhandled AppDomain exceptions and process
 * exit. Each public Track method maps its arguments onto an Application Insights telemetry type
 * and hands it to that shared client. The hooks flush buffered telemetry on a crash or at exit,
 * and Dispose flushes once more, drops the client and unhooks the events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.ApplicationInsights.WindowsServer;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Nuggets.Analytics.Environment;
using Nuggets.Analytics.Extensions;
using System.Windows.Forms;

namespace Nuggets.Analytics
{
    /// <summary>
    /// Instances should be disposed so that buffered telemetry is flushed and the static event
    /// subscriptions are released.
    /// </summary>
    public class ApplicationInsightsAnalyzer : IAnalyzer, IDisposable
    {

        #region Global

        /// <summary>
        /// Shared by every Track method and by the crash and exit handlers. Dispose(true) sets it
        /// to null, and the Track methods dereference it without a check, so they must be called
        /// before disposal.
        /// </summary>
        private TelemetryClient tc;

        /// <summary>
        /// Set to true in the constructor and not changed anywhere else in this class.
        /// </summary>
        public bool AllowUsageDataCollection { get; private set; }

        public ApplicationInsightsAnalyzer(string accountId, string version, bool isWpf = true, List<Tuple<string, string>> customProperties = null)
        {

            AllowUsageDataCollection = true;

            // The channel is initialized against its own configuration built from the key and is
            // also installed on the process-wide Active configuration. This has to happen before
            // the client is created, because a parameterless TelemetryClient takes its settings
            // from TelemetryConfiguration.Active.
            ServerTelemetryChannel channel = new ServerTelemetryChannel();
            channel.Initialize(new TelemetryConfiguration(accountId));
            TelemetryConfiguration.Active.InstrumentationKey = accountId;
            TelemetryConfiguration.Active.TelemetryChannel = channel;

            tc = new TelemetryClient { InstrumentationKey = accountId };
            // Both branches fill the same context fields. They differ only in which environment
            // class supplies the screen width, height and colour depth, which are joined like
            // 1920x1080x32.
            if (isWpf)
            {
                WpfEnvironment env = new WpfEnvironment();
                tc.Context.User.Id = System.Environment.UserName.Hash();
                tc.Context.Session.Id = Guid.NewGuid().ToString();
                tc.Context.Device.OperatingSystem = string.Format("{0} ({1})", OsVersion.ProductName(), OsVersion.Version());
                tc.Context.Properties.Add("ScreenResolution", string.Format("{0}x{1}x{2}", env.ScreenWidth, env.ScreenHeight, env.ScreenColorDepth));
                tc.Context.Properties.Add("Language", CultureInfo.CurrentUICulture.Name);
                tc.Context.Device.Type = "PC";
                tc.Context.Component.Version = version;
            }
            else
            {
                WinFormsEnvironment env = new WinFormsEnvironment();
                tc.Context.User.Id = System.Environment.UserName.Hash();
                tc.Context.Session.Id = Guid.NewGuid().ToString();
                tc.Context.Device.OperatingSystem = string.Format("{0} ({1})", OsVersion.ProductName(), OsVersion.Version());
                tc.Context.Properties.Add("ScreenResolution", string.Format("{0}x{1}x{2}", env.ScreenWidth, env.ScreenHeight, env.ScreenColorDepth));
                tc.Context.Properties.Add("Language", CultureInfo.CurrentUICulture.Name);
                tc.Context.Device.Type = "PC";
                tc.Context.Component.Version = version;
            }
            tc.Context.Cloud.RoleInstance = System.Environment.MachineName.Hash();

            // Custom properties are merged after the built-in ones, so they travel on every item
            // this client sends.
            tc.Context.Properties.SafeAddRange(customProperties);

            // Only Dispose(true) removes these subscriptions. Until then the static events hold a
            // reference to this instance, so its finalizer cannot run while they stand.
            Application.ThreadException += ApplicationOnThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            AppDomain.CurrentDomain.ProcessExit += CurrentDomainOnProcessExit;

        }

        private void ApplicationOnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            try
            {
                // Handling this event stops the crash, so the exception is recorded and flushed
                // here, then thrown again. A failure to record it is swallowed.
                TrackException(e.Exception, true, true);
                tc.Flush();
            }
            catch { }
            ExceptionDispatchInfo.Capture(e.Exception).Throw();
        }

        /// <summary>
        /// Disposing at exit gives buffered telemetry a final flush. Any error is ignored so that
        /// shutdown carries on.
        /// </summary>
        private void CurrentDomainOnProcessExit(object sender, EventArgs eventArgs)
        {
            try
            {
                if (!disposed)
                    Dispose(true);
            }
            catch { }
        }

        /// <summary>
        /// This handler only flushes and does not record the exception itself, so only items
        /// already queued are sent on this path.
        /// </summary>
        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            try
            {
                tc.Flush();
            }
            catch { }
        }

        #endregion


        #region Public methods

        /// <summary>
        /// For example, action "Save" with value 3 and nonInteraction false yields the properties
        /// Category, Label and UserAction "True", plus a metric Value of 3.0. When there is no
        /// value, the metrics dictionary is left out.
        /// </summary>
        public void TrackEvent(string action, string category, string label, int? value = null, bool nonInteraction = false, List<Tuple<string, string>> customProperties = null)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>
            {
                {"Category", category},
                {"Label", label},
                {"UserAction", (!nonInteraction).ToString()},
            };
            properties.SafeAddRange(customProperties);

            if (value != null)
            {

                Dictionary<string, double> metrics = new Dictionary<string, double> { { "Value", value.Value } };
                tc.TrackEvent(action, properties, metrics);
            }
            else
                tc.TrackEvent(action, properties);
        }

        public void TrackContentView(Uri documentLocation, string documentTitle, string contentDescription = null, string documentPath = null, string documentHostName = null)
        {
            // A content view is sent as a successful request with zero duration, an empty response
            // code and a local-time timestamp. A null description, path or host name is stored as
            // a null property value.
            RequestTelemetry rt = new RequestTelemetry(documentTitle, DateTime.Now, TimeSpan.Zero, "", true) { Url = documentLocation };
            rt.Properties.Add("Description", contentDescription);
            rt.Properties.Add("Path", documentPath);
            rt.Properties.Add("HostName", documentHostName);
            tc.TrackRequest(rt);
        }

        public void TrackException(string description, bool isFatal = false)
        {
            // The message is wrapped in an Exception that was never thrown, so it has no stack
            // trace, and it is always recorded as unhandled with HandledAt "0".
            TrackException(new Exception(description), isFatal, true);
        }

        public void TrackException(Exception e, bool isFatal = false, bool unhandled = false, List<Tuple<string, string>> customProperties = null)
        {
            ExceptionTelemetry et = new ExceptionTelemetry(e);
            et.Properties.SafeAddRange(customProperties);
            // Fatal maps to Critical and anything else maps to Error. HandledAt is "0" for
            // unhandled exceptions and "1" otherwise.
            et.SeverityLevel = (isFatal) ? SeverityLevel.Critical : SeverityLevel.Error;
            et.Properties.Add("HandledAt", (unhandled) ? "0" : "1");
            tc.TrackException(et);
        }

        public void TrackScreenView(string screenName)
        {
            tc.TrackPageView(screenName);
        }

        public void TrackSocial(string action, string network, string target = null)
        {
            // Application Insights has no social type, so the action is sent as a custom event.
            Dictionary<string, string> properties = new Dictionary<string, string>
            {
                {"Network", network},
                {"Target", target},
            };
            tc.TrackEvent(action, properties);
        }

        public void TrackTimedEvent(string category, string variable, TimeSpan timespan, string label = null)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>
            {
                {"Category", category}
            };
            if (label != null)
                properties.Add("Label", label);
            // The duration is sent as a metric in milliseconds, so 1.5 seconds becomes 1500. Label
            // is added only when it is non-null.
            tc.TrackMetric(variable, timespan.TotalMilliseconds, properties);
        }

        public void TrackMetric(string category, string variable, double value, double? max = null, double? min = null, int? count = null)
        {
            // Max, Min and Count pass through as given and may be null. The timestamp uses local
            // time.
            MetricTelemetry mt = new MetricTelemetry(variable, value)
            {
                Max = max,
                Min = min,
                Count = count,
                Timestamp = DateTime.Now
            };
            mt.Properties.Add("Category", category);
            tc.TrackMetric(mt);
        }

        public void TrackMetric(string category, string variable, double value, List<Tuple<string, string>> customProperties = null)
        {
            // Works like the overload above, except that the aggregates are always null and custom
            // properties are added after Category.
            MetricTelemetry mt = new MetricTelemetry(variable, value)
            {
                Max = null,
                Min = null,
                Count = null,
                Timestamp = DateTime.Now
            };
            mt.Properties.Add("Category", category);
            mt.Properties.SafeAddRange(customProperties);
            tc.TrackMetric(mt);
        }

        public void TrackTrace(string message, TraceEventType type)
        {
            // Levels are matched by name, so only Critical, Error, Warning, Information and
            // Verbose map. Other values, such as Start or Stop, are sent as Verbose.
            SeverityLevel level;
            tc.TrackTrace(message, Enum.TryParse(type.ToString("G"), out level) ? level : SeverityLevel.Verbose);
        }

        #endregion

        #region IDisposable implementation

        private bool disposed = false;

        ~ApplicationInsightsAnalyzer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only disposing=true flushes, clears the client and unhooks the events. The finalizer
        /// path only sets the flag. The flag makes any repeat call do nothing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (tc != null) tc.Flush();
                    tc = null;
                    Application.ThreadException -= ApplicationOnThreadException;
                    AppDomain.CurrentDomain.UnhandledException -= CurrentDomainOnUnhandledException;
                    AppDomain.CurrentDomain.ProcessExit -= CurrentDomainOnProcessExit;
                }
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is skipped because Dispose(false) has nothing left to do.
            GC.SuppressFinalize(this);
        }

        #endregion

    }
}
