/*
 * Declares a uint-backed enumeration exposed to COM with three named values.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WorkerService;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics.Tracing;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;


namespace CyviRel.Analytics
{
    /// <summary>
    /// A fixed GUID keeps the type's COM identity stable across builds.
    /// </summary>
    [Guid("A0EE4BB6-5349-5A88-93EF-CB2837B771A2")]
    [ComVisible(true)]
    public enum Module : uint
    {
        /// <summary>
        /// Zero is the default uint value, so uninitialized fields read as Unknown.
        /// </summary>
        Unknown = 0,
        MFClient = 1,
        MFServer = 2,
    }
}
