using System;
using System.Runtime.InteropServices.ComTypes;
using NativeMethods;

namespace WebBrowserExtensibility
{
    /// <summary>
    /// Supplies the browser's IDocHostUIHandler callbacks and attaches itself to every document the
    /// parent finishes loading.
    /// </summary>
    internal class WebBrowserHostUIHandler : IDocHostUIHandler
    {
        private WebBrowser2 Parent { get; set; }

        public WebBrowserHostUIHandler(WebBrowser2 parent)
        {
            this.Parent = parent;

            // The UI handler is set on the document object, so it is set again after each
            // completed load. The lambda keeps this instance alive for as long as the parent holds
            // the subscription.
            parent.DocumentCompleted += (sender, e) =>
            {
                // "as" gives null when the DOM document is not an ICustomDoc, and the
                // null-conditional call then does nothing.
                var customDoc = parent.Document.DomDocument as ICustomDoc;
                customDoc?.SetUIHandler(this);
            };
        }

        /// <summary>
        /// Overwrites dwFlags instead of OR-ing into it, so any flags the browser passed in are
        /// dropped. The result is 0x4 | 0x80 | 0x40000 | 0x4000000 = 0x4040084. cbSize and the CSS
        /// and namespace strings are left as received.
        /// </summary>
        int IDocHostUIHandler.GetHostInfo(
           ref DOCHOSTUIINFO info)
        {
            // The following are bitflags, which can be combined:

            // DOCHOSTUIFLAG_DIALOG                 0x1                 Disables selection handles in design mode.
            // DOCHOSTUIFLAG_DISABLE_HELP_MENU      0x2                 Disables the Help menu item.
            // DOCHOSTUIFLAG_NO3DBORDER             0x4                 Disables 3-D borders. Overridden by DOCHOSTUIFLAG_NO3DOUTERBORDER or CSS borders, so use in conjunction with that flag.
            // DOCHOSTUIFLAG_SCROLL_NO              0x8                 Disables all scrollbars. Overridden by the scroll="yes" attribute on the <body> tag (document.body attribute in the object model).
            // DOCHOSTUIFLAG_DISABLE_SCRIPT_INACTIVE 0x10               Disables active scripts in pages that are not visible.
            // DOCHOSTUIFLAG_OPENNEWWIN             0x20                When you use the Navigate2 method to open a new browser window, it opens a window with the Internet Explorer toolbars displayed.
            // DOCHOSTUIFLAG_DISABLE_OFFSCREEN      0x40                Disables offline content being read from control files when the Web page is not available.               
            // DOCHOSTUIFLAG_FLAT_SCROLLBAR         0x80                Scrollbars in the control are displayed as flat rather than 3-D. Available beginning with Internet Explorer 5.5.
            // DOCHOSTUIFLAG_DIV_BLOCKDEFAULT       0x100               Blocks the default method wherein the <div> tag generates a paragraph, even if the designMode property for the document is set. This overrides DOCHOSTUIFLAG_DIV_BLOCKDEFAULT. New in Windows Internet Explorer 6.
            // DOCHOSTUIFLAG_ACTIVATE_CLIENTHIT_ONLY 0x200              Client hits outside the HTML region should not activate the control.
            // DOCHOSTUIFLAG_OVERRIDEBEHAVIORFACTORY 0x400 
            // DOCHOSTUIFLAG_CODEPAGELINKEDFONTS    0x800               Forces the HTML text display to use a font appropriate for the HTML content script codepage. For example, use a Helvetica font for Western European code pages such as 1252 and 1250, Courier New for other code pages, or a font appropriate for another language for styles of HTML content that specify no font preference. This flag is useful, because Western European fonts do not include characters such as the Cyrillic alphabet if Helvetica is used and code page 1252 is displayed. New in Internet Explorer 5.
            // DOCHOSTUIFLAG_URL_ENCODING_DISABLE_UTF8 0x1000 Disable UTF-8 encoding for URLs returned from the MSHTML parser.
            // DOCHOSTUIFLAG_URL_ENCODING_ENABLE_UTF8 0x2000 Force UTF-8 encoding for URLs returned from the MSHTML parser.
            // DOCHOSTUIFLAG_ENABLE_FORMS_AUTOCOMPLETE 0x4000 Enable AutoComplete access on INPUT controls of type text, if the end user has AutoComplete enabled. As an example of an input type that takes text, the following code fragment would be intercepted by the AutoComplete dropdown menu: <input type=text...
            // DOCHOSTUIFLAG_ENABLE_INPLACE_NAVIGATION 0x10000          Enable in-place activation (IOleInPlaceObject). Also used to determine whether the object has been installed. Minimum version: Microsoft Internet Explorer 4.0.
            // DOCHOSTUIFLAG_IME_ENABLE_RECONVERSION 0x20000            Enable Input Method Editor (IME) reconversion mode for Japanese text entry. New in Windows Internet Explorer 5.01. Currently available only through DHTML Editing.
            // DOCHOSTUIFLAG_THEME                  0x40000             
            // DOCHOSTUIFLAG_NOTHEME                0x80000             Disables the use of visual styles in the control. Available beginning with Internet Explorer 5.5.
            // DOCHOSTUIFLAG_NOPICS                 0x100000            Disables Internet Explorer 4.0 Visual Refresh in a shell doc object embedding. Minimum version: Microsoft Internet Explorer 5.0.
            // DOCHOSTUIFLAG_NO3DOUTERBORDER        0x200000            Overrides the outer 3-D border.
            // DOCHOSTUIFLAG_DISABLE_EDIT_NS_FIXUP  0x400000            
            // DOCHOSTUIFLAG_LOCAL_MACHINE_ACCESS_CHECK 0x800000        Basically disables security zone security settings with regards to ActiveX controls. New in Internet Explorer 6 Service Pack 2.
            // DOCHOSTUIFLAG_DISABLE_UNTRUSTEDPROTOCOL 0x1000000        Disables support for the Windows Internet Explorer Untrusted WebPages scripting API that displays the provided URL after presenting a security warning dialog. New in Internet Explorer 6.
            // DOCHOSTUIFLAG_HOST_NAVIGATES         0x2000000           Host will inform AxWebBrowser Host that host application will handle page navigation, application should not navigate to error page or any other page. New in Windows Internet Explorer 7.
            // DOCHOSTUIFLAG_ENABLE_REDIRECT_NOTIFICATION 0x4000000     Enables redirect details for a navigation to be sent to the app via BeforeNavigate2
            // DOCHOSTUIFLAG_USE_WINDOWLESS_SELECTCONTROL 0x8000000     Forces the HTML selection element rendering to use windowless controls. Note Starting in Windows Internet Explorer 8, the NativeMethods::DOCHOSTUIFLAG_USE_WINDOWLESS_SELECTCONTROL flag only affects windowed mode embedded instances of Windows Internet Explorer. See also Select Element Rendering.
            // DOCHOSTUIFLAG_USE_WINDOWED_SELECTCONTROL 0x10000000 Forces the HTML selection element rendering to use windowed controls. Note Starting in Windows Internet Explorer 8, the NativeMethods::DOCHOSTUIFLAG_USE_WINDOWLESS_SELECTCONTROL flag only affects windowed mode embedded instances of Windows Internet Explorer. See also Select Element Rendering.
            // DOCHOSTUIFLAG_ENABLE_ACTIVEX_INACTIVATE_MODE 0x20000000  Enables ActiveX objects in the Window to remain active even after will be deactivated because they are in the background.
            // DOCHOSTUIFLAG_DPI_AWARE                               0x40000000 Enable DPI (Dots per inch) awere in case there DOM elements require scalling 
            info.dwFlags =
                NativeMethods.DOCHOSTUIFLAGS.DOCHOSTUIFLAG_NO3DBORDER |
                NativeMethods.DOCHOSTUIFLAGS.DOCHOSTUIFLAG_FLAT_SCROLLBAR |
                NativeMethods.DOCHOSTUIFLAGS.DOCHOSTUIFLAG_THEME |
                NativeMethods.DOCHOSTUIFLAGS.DOCHOSTUIFLAG_ENABLE_REDIRECT_NOTIFICATION;

            // DOCHOSTUIDBLCLICK_DEFAULT            0x0                 Double click functionality within the control is unchanged.
            // DOCHOSTUIDBLCLICK_SHOWPROPERTIES     0x1                 Double-clicking in the control will present a dialog box for properties, which include background color, font, and other user-interface items.
            // DOCHOSTUIDBLCLICK_SHOWCODE           0x2                 Double-clicking in the control will show the document's source.
            info.dwDoubleClick = (uint)NativeMethods.DOCHOSTUIDBLCLICK.DOCHOSTUIDBLCLICK_DEFAULT;

            // S_OK makes the browser apply the values written into info.
            return ComUtil.S_OK;
        }

        int IDocHostUIHandler.ShowContextMenu(uint dwID, ref tagPOINT pt, object pcmdtReserved, object pdispReserved)
        {
            // 1 is S_FALSE: the host showed no menu of its own, so the browser keeps its default
            // handling.
            return 1; // S_FALSE
        }

        /// <summary>
        /// S_OK tells the browser the host took care of menus and toolbars, so it shows none of its
        /// own.
        /// </summary>
        int IDocHostUIHandler.ShowUI(int dwID, IOleInPlaceActiveObject activeObject, IOleCommandTarget commandTarget,
            IOleInPlaceFrame frame, IOleInPlaceUIWindow doc)
        {
            return ComUtil.S_OK;
        }

        /// <summary>
        /// Nothing to remove, since ShowUI added nothing.
        /// </summary>
        int IDocHostUIHandler.HideUI()
        {
            return ComUtil.S_OK;
        }

        /// <summary>
        /// Nothing to refresh, since ShowUI added nothing.
        /// </summary>
        int IDocHostUIHandler.UpdateUI()
        {
            return ComUtil.S_OK;
        }

        /// <summary>
        /// E_NOTIMPL leaves this notification, and the activation and border ones below, to the
        /// browser's default handling.
        /// </summary>
        int IDocHostUIHandler.EnableModeless(bool fEnable)
        {
            return ComUtil.E_NOTIMPL;
        }

        int IDocHostUIHandler.OnDocWindowActivate(bool fActivate)
        {
            return ComUtil.E_NOTIMPL;
        }

        int IDocHostUIHandler.OnFrameWindowActivate(bool fActivate)
        {
            return ComUtil.E_NOTIMPL;
        }

        int IDocHostUIHandler.ResizeBorder(ref tagRECT rect, IOleInPlaceUIWindow doc, bool fFrameWindow)
        {
            return ComUtil.E_NOTIMPL;
        }

        /// <summary>
        /// S_FALSE lets the browser process the keystroke itself; S_OK would mark it as consumed.
        /// </summary>
        int IDocHostUIHandler.TranslateAccelerator(ref tagMSG msg, ref Guid group, uint nCmdID)
        {
            return ComUtil.S_FALSE;
        }

        /// <summary>
        /// With E_NOTIMPL and a null key, the browser keeps its default option settings.
        /// </summary>
        int IDocHostUIHandler.GetOptionKeyPath(out string pbstrKey, uint dw)
        {
            pbstrKey = null; // Must be set to null.

            return ComUtil.E_NOTIMPL; // Use default value.
        }

        /// <summary>
        /// A null target with E_NOTIMPL keeps the browser's own drop target in place.
        /// </summary>
        int IDocHostUIHandler.GetDropTarget(IDropTarget pDropTarget, out IDropTarget ppDropTarget)
        {
            ppDropTarget = null;

            return ComUtil.E_NOTIMPL; // Use default value.
        }

        int IDocHostUIHandler.GetExternal(out object ppDispatch)
        {
            ppDispatch = null;

            return ComUtil.E_NOTIMPL; // Allow native implementation.
        }

        /// <summary>
        /// No translation is offered, so pstrURLOut stays null and the URL is used as given.
        /// </summary>
        int IDocHostUIHandler.TranslateUrl(uint dwTranslate, string strURLIn, out string pstrURLOut)
        {
            pstrURLOut = null;

            return ComUtil.E_NOTIMPL; // Allow native implementation.
        }

        /// <summary>
        /// A null result with E_NOTIMPL lets clipboard and drag data pass through without host
        /// filtering.
        /// </summary>
        int IDocHostUIHandler.FilterDataObject(IDataObject pDO, out IDataObject ppDORet)
        {
            ppDORet = null;

            return ComUtil.E_NOTIMPL; // Use default value.
        }
    }
}
