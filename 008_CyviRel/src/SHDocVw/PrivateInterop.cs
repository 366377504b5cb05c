/*
 * Declares a COM interop delegate for the web browser control's navigate-error event, with
 * attributes describing how each argument is marshalled from COM.
 */
using System.Runtime.InteropServices;

namespace SHDocVw
{
    [TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_NavigateErrorEventHandler")]
    public delegate void DWebBrowserEvents2_NavigateErrorEventHandler(
        [In, MarshalAs(UnmanagedType.IDispatch)] object pDisp,
        [In, MarshalAs(UnmanagedType.Struct)] ref object URL,
        [In, MarshalAs(UnmanagedType.Struct)] ref object Frame,
        [In, MarshalAs(UnmanagedType.Struct)] ref object StatusCode,
        [In, Out] ref bool Cancel);
}
