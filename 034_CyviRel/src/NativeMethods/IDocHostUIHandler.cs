/*
 * COM interop declaration of the document host UI handler interface, identified by its GUID and
 * derived from IUnknown. Its methods map to native vtable slots in declaration order, so that
 * order must not change. Every method uses PreserveSig, so it returns a raw HRESULT instead of
 * throwing. WebBrowserHostUIHandler implements it and returns S_OK, S_FALSE or E_NOTIMPL to accept
 * a call, decline it or defer to the default behaviour.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;

namespace NativeMethods
{
    [ComImport, Guid("bd3f23c0-d43e-11cf-893b-00aa00bdce1a"), System.Runtime.InteropServices.InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface IDocHostUIHandler
    {
        /// <summary>
        /// The implementation in this program always returns 1, which is S_FALSE.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int ShowContextMenu(
            [In, MarshalAs(UnmanagedType.U4)]
            uint dwID,
            [In, MarshalAs(UnmanagedType.Struct)]
            ref tagPOINT pt,
            [In, MarshalAs(UnmanagedType.IUnknown)]
            object pcmdtReserved,
            [In, MarshalAs(UnmanagedType.IDispatch)]
            object pdispReserved);

        /// <summary>
        /// The structure is passed in and out by reference, so the host edits the engine's copy in
        /// place. WebBrowserHostUIHandler sets dwFlags and dwDoubleClick here and returns S_OK.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetHostInfo(
            [In, Out, MarshalAs(UnmanagedType.Struct)]
            ref DOCHOSTUIINFO info);

        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int ShowUI(
            [In, MarshalAs(UnmanagedType.I4)]
            int dwID,
            [In, MarshalAs(UnmanagedType.Interface)]
            IOleInPlaceActiveObject activeObject,
            [In, MarshalAs(UnmanagedType.Interface)]
            IOleCommandTarget commandTarget,
            [In, MarshalAs(UnmanagedType.Interface)]
            IOleInPlaceFrame frame,
            [In, MarshalAs(UnmanagedType.Interface)]
            IOleInPlaceUIWindow doc);

        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int HideUI();

        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int UpdateUI();

        /// <summary>
        /// This bool, and the ones in the next two methods, marshal as a 4-byte Win32 BOOL.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int EnableModeless(
            [In, MarshalAs(UnmanagedType.Bool)]
            bool fEnable);

        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int OnDocWindowActivate(
            [In, MarshalAs(UnmanagedType.Bool)]
            bool fActivate);

        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int OnFrameWindowActivate(
            [In, MarshalAs(UnmanagedType.Bool)]
            bool fActivate);

        /// <summary>
        /// The rectangle is passed by reference as a native structure.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int ResizeBorder(
            [In, MarshalAs(UnmanagedType.Struct)]
            ref tagRECT rect,
            [In, MarshalAs(UnmanagedType.Interface)]
            IOleInPlaceUIWindow doc,
            [In, MarshalAs(UnmanagedType.Bool)]
            bool fFrameWindow);

        /// <summary>
        /// Returning S_FALSE, as the implementation does, leaves the key message to the engine.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int TranslateAccelerator(
            [In, MarshalAs(UnmanagedType.Struct)]
            ref tagMSG msg,
            [In] ref Guid group,
            [In, MarshalAs(UnmanagedType.U4)]
            uint nCmdID);

        /// <summary>
        /// C# requires out parameters to be assigned. The implementation sets pbstrKey to null
        /// before returning E_NOTIMPL.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetOptionKeyPath(
            [MarshalAs(UnmanagedType.LPWStr)]
            out string pbstrKey,
            [In, MarshalAs(UnmanagedType.U4)]
            uint dw);

        /// <summary>
        /// The implementation returns a null ppDropTarget together with E_NOTIMPL.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetDropTarget(
            [In, MarshalAs(UnmanagedType.Interface)]
            IDropTarget pDropTarget,
            [MarshalAs(UnmanagedType.Interface)]
            out IDropTarget ppDropTarget);

        /// <summary>
        /// ppDispatch marshals as IDispatch. The implementation sets it to null and returns
        /// E_NOTIMPL.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetExternal(
            [MarshalAs(UnmanagedType.IDispatch)]
            out object ppDispatch);

        /// <summary>
        /// The incoming URL is a wide string. Returning E_NOTIMPL with a null output leaves the URL
        /// to native handling.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int TranslateUrl(
            [In, MarshalAs(UnmanagedType.U4)]
            uint dwTranslate,
            [In, MarshalAs(UnmanagedType.LPWStr)]
            string strURLIn,
            [MarshalAs(UnmanagedType.LPWStr)]
            out string pstrURLOut);

        /// <summary>
        /// Returns a null ppDORet with E_NOTIMPL, so the data object is left unfiltered.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int FilterDataObject(
            [In, MarshalAs(UnmanagedType.Interface)]
            IDataObject pDO,
            [MarshalAs(UnmanagedType.Interface)]
            out IDataObject ppDORet);
    }
}
