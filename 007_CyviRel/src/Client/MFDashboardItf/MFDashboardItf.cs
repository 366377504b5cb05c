// CyviRel.Client.MFDashboardItf -- Base types for report viewer plugins
namespace CyviRel.Client.MFDashboardItf
{
    using System;    
    using System.Runtime.InteropServices;
                        


    /// <summary>
    /// Exposed to COM so the native host can pass a layout choice to the plugin. Values are
    /// numbered from zero in declaration order, so Portrait is 0, Landcsape 1 and Floating 2, and
    /// reordering them changes what native code reads.
    /// </summary>
    [ComVisibleAttribute(true)]
    public enum ReportLayoutHint
    {
        Portrait,
        Landcsape,
        Floating
    }



    [ComVisibleAttribute(true)]
    public enum SSRSParamType
    {
        Boolean,
        DateTime,
        Float,
        Integer,
        String
    }


    /// <summary>
    /// Sequential Unicode layout marshals the fields in their declared order, with parameterName as
    /// a wide-character string.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [ComVisibleAttribute(true)]
    public struct SSRSParameterInfo
    {
        public string parameterName;
        public SSRSParamType parametertype;
        public bool canReceiveMultipleValues;
    }



    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [ComVisibleAttribute(true)]
    public struct SSRSParameterValue
    {
        public bool valueSet;
        /// <summary>
        /// Marshalled as a SAFEARRAY of BSTRs, so one entry can carry several strings for a
        /// parameter.
        /// </summary>
        [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]
        public string[] valueStrings;
    }

    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [ComVisibleAttribute(true)]
    public struct SSRSParameterValueFixedArray
    {
        /// <summary>
        /// ByValArray with SizeConst 64 embeds a fixed block of 64 values inline, so no more than
        /// 64 parameter values fit in this struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public SSRSParameterValue[] values;
    }



    [ComVisibleAttribute(true)]
    public enum SSRSZoomMode
    {
        FullPage,
        PageWidth,
        Percent
    }



    /// <summary>
    /// An IUnknown-based interface with a fixed GUID. Its methods form the vtable in declaration
    /// order, so inserting or reordering members breaks native callers.
    /// </summary>
    [Guid("B0780F6A-F3E0-5364-9565-BABA5C5F0B1B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMFManagedReport
    {
        /// <summary>
        /// Receives the host window handle and bounds, plus the data source that the report later
        /// calls back for parameters, credentials and display settings. All three timeouts are in
        /// milliseconds.
        /// </summary>
        void Initialize(IntPtr parentWindowHwnd, int posX, int posY, int width, int height, IMFSSRSDataSource paramDataSource, ReportLayoutHint layoutHint, int networkTimeoutMs, int renderingTimeoutMs, int timeoutRetryCount);
        void Uninitialize();
        void NotifyResize(int posX, int posY, int width, int height);
        void SetSSRSContent(string url);
        void NotifyContextChange();
    }



    [Guid("9BAB3723-9EEA-5002-A305-0C14282668FF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMFSSRSDataSource
    {
        /// <summary>
        /// SizeParamIndex 0 takes the length of parameterInfos from parameterInfoCount. The
        /// returned array's length is read from parameterValueCount, which is argument index 2.
        /// </summary>
        void GetParameterValues(int parameterInfoCount,
                                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] SSRSParameterInfo[] parameterInfos,
                                out int parameterValueCount,
                                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=2)] out SSRSParameterValue[] parameterValues);

        /// <summary>
        /// This is the same query, but the values come back in the fixed 64-entry struct instead of
        /// a counted array, with parameterValueCount returned alongside.
        /// </summary>
        void GetParameterValues35(int parameterInfoCount,
                                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] SSRSParameterInfo[] parameterInfos,
                                out int parameterValueCount,
                                out SSRSParameterValueFixedArray parameterValues);

        string GetLocalizedString(int resID);

        void GetReportAccessAccountDetails(out string username,
                                           out string domain,
                                           out string password,
                                           out bool useFormsAuthentication);

        void GetDisplayProperties(out bool defaults,
                                  out SSRSZoomMode zoomMode,
                                  out int zoomPercent,
                                  out bool paramsVisible);

        void SetDisplayProperties(SSRSZoomMode zoomMode,
                                  int zoomPercent,
                                  bool paramsVisible);

        void NotifyReportReady();
        void NotifyError(string error);
        void NotifyErrorHR(int error);
        /// <summary>
        /// The out flag reports whether a refresh for the url started or is already running.
        /// QueryRefreshState then reports completion for that url through isFinished.
        /// </summary>
        void TriggerDatasetRefreshBasedOnURL(string url, out bool refreshStartedOrOngoing);
        void QueryRefreshState(string url, out bool isFinished);
    }
}
