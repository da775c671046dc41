/*
 * Contract for reporting crashes and named events with an on/off switch; context and details
 * default to null.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MelriLix.Core.Telemetry
{
    public interface ITelemetryService
    {
        bool IsEnabled { get; }
        void SetEnabled(bool enabled);
        Task ReportCrashAsync(Exception exception, string context = null);
        Task ReportEventAsync(string eventName, string details = null);
    }
}
