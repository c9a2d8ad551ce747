/*
 * Holds the progress of one timeline within a report, identified by keys, owner, device,
 * environment and schema. Unlike the report model, it keeps the raw exception object. The
 * controller sorts these models by HasError, unfinished progress, owner, device, environment and
 * schema.
 */
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Diagnostics
{
    public class TimelineProgressViewModel
    {
        public string TimelineKey { get; private set; }
        public string? PublishKey { get; private set; }
        public int OwnerId { get; private set; }
        public string Owner { get; private set; }
        public string DeviceName { get; private set; }
        public string SchemaName { get; private set; }
        public bool HasError { get; private set; }
        public Exception? Error { get; private set; }
        public int ProgressPercentage { get; private set; }
        public string EnvironmentId { get; private set; }

        public TimelineProgressViewModel(string timelineKey, string? publishKey, int ownerId, string owner, string deviceName, string environmentId, string schemaName, int progressPercentage, Exception? exception)
        {
            TimelineKey = timelineKey;
            PublishKey = publishKey;
            OwnerId = ownerId;
            Owner = owner;
            DeviceName = deviceName;
            EnvironmentId = environmentId;
            SchemaName = schemaName;
            // HasError is derived from the exception rather than passed in, so it always agrees
            // with whether Error is set.
            HasError = exception != null;
            Error = exception;
            ProgressPercentage = progressPercentage;
        }
    }
}
