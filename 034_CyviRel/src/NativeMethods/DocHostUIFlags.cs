namespace NativeMethods
{
    /// <summary>
    /// Bit values for DOCHOSTUIINFO.dwFlags. Each constant is a single bit, so any set can be
    /// combined with |. For example, NO3DBORDER | FLAT_SCROLLBAR = 0x4 | 0x80 = 0x84. No constant
    /// uses 0x8000, so the values jump from 0x4000 to 0x10000.
    /// </summary>
    public sealed class DOCHOSTUIFLAGS
    {
        /// <summary>
        /// Declared uint to match the U4 dwFlags field, so OR-ed combinations assign without a
        /// cast.
        /// </summary>
        public const uint DOCHOSTUIFLAG_DIALOG = 0x1u;                   // Disables selection handles in design mode.

        public const uint DOCHOSTUIFLAG_DISABLE_HELP_MENU = 0x2u;        // Disables the Help menu item.

        // Disables 3-D borders. Overridden by DOCHOSTUIFLAG_NO3DOUTERBORDER or CSS borders, so use in conjunction with that flag.
        public const uint DOCHOSTUIFLAG_NO3DBORDER = 0x4u;

        // Disables all scrollbars. Overridden by the scroll="yes" attribute on the <body> tag (document.body attribute in the object model).
        public const uint DOCHOSTUIFLAG_SCROLL_NO = 0x8u;

        public const uint DOCHOSTUIFLAG_DISABLE_SCRIPT_INACTIVE = 0x10u; // Disables active scripts in pages that are not visible.

        // When you use the Navigate2 method to open a new browser window, it opens a window with the Internet Explorer toolbars displayed.
        public const uint DOCHOSTUIFLAG_OPENNEWWIN = 0x20u;

        public const uint DOCHOSTUIFLAG_DISABLE_OFFSCREEN = 0x40u; // Disables offline content being read from control files when the Web page is not available.

        // Scrollbars in the control are displayed as flat rather than 3-D. Available beginning with Internet Explorer 5.5.
        public const uint DOCHOSTUIFLAG_FLAT_SCROLLBAR = 0x80u;

        // Blocks the default method wherein the <div> tag generates a paragraph, even if the designMode property for the document is set. This overrides DOCHOSTUIFLAG_DIV_BLOCKDEFAULT. New in Windows Internet Explorer 6.
        public const uint DOCHOSTUIFLAG_DIV_BLOCKDEFAULT = 0x100u;

        public const uint DOCHOSTUIFLAG_ACTIVATE_CLIENTHIT_ONLY = 0x200u;    // Client hits outside the HTML region should not activate the control.

        public const uint DOCHOSTUIFLAG_OVERRIDEBEHAVIORFACTORY = 0x400u;

        // Forces the HTML text display to use a font appropriate for the HTML content script codepage. For example, use a Helvetica font for Western European code pages such as 1252 and 1250, Courier New for other code pages, or a font appropriate for another language for styles of HTML content that specify no font preference. This flag is useful, because Western European fonts do not include characters such as the Cyrillic alphabet if Helvetica is used and code page 1252 is displayed. New in Internet Explorer 5.
        public const uint DOCHOSTUIFLAG_CODEPAGELINKEDFONTS = 0x800u;

        /// <summary>
        /// DISABLE_UTF8 and ENABLE_UTF8 ask for opposite URL encodings. GetHostInfo sets neither,
        /// so the browser's own default applies.
        /// </summary>
        public const uint DOCHOSTUIFLAG_URL_ENCODING_DISABLE_UTF8 = 0x1000u;     // Disable UTF-8 encoding for URLs returned from the MSHTML parser.

        public const uint DOCHOSTUIFLAG_URL_ENCODING_ENABLE_UTF8 = 0x2000u;      // Force UTF-8 encoding for URLs returned from the MSHTML parser.

        public const uint DOCHOSTUIFLAG_ENABLE_FORMS_AUTOCOMPLETE = 0x4000u;     // Enable AutoComplete access on INPUT controls of type text, if the end user has AutoComplete enabled. As an example of an input type that takes text, the following code fragment would be intercepted by the AutoComplete dropdown menu: <input type=text...

        // Enable in-place activation (IOleInPlaceObject). Also used to determine whether the object has been installed. Minimum version: Microsoft Internet Explorer 4.0.
        public const uint DOCHOSTUIFLAG_ENABLE_INPLACE_NAVIGATION = 0x10000u;

        public const uint DOCHOSTUIFLAG_IME_ENABLE_RECONVERSION = 0x20000u;      // Enable Input Method Editor (IME) reconversion mode for Japanese text entry. New in Windows Internet Explorer 5.01. Currently available only through DHTML Editing.

        /// <summary>
        /// Enables visual styles and is the counterpart of NOTHEME (0x80000). GetHostInfo sets this
        /// one and leaves NOTHEME clear.
        /// </summary>
        public const uint DOCHOSTUIFLAG_THEME = 0x40000u;

        // Disables the use of visual styles in the control. Available beginning with Internet Explorer 5.5.
        public const uint DOCHOSTUIFLAG_NOTHEME = 0x80000u;

        // Disables Internet Explorer 4.0 Visual Refresh in a shell doc object embedding. Minimum version: Microsoft Internet Explorer 5.0.
        public const uint DOCHOSTUIFLAG_NOPICS = 0x100000u;

        public const uint DOCHOSTUIFLAG_NO3DOUTERBORDER = 0x200000u;    // Overrides the outer 3-D border.

        public const uint DOCHOSTUIFLAG_DISABLE_EDIT_NS_FIXUP = 0x400000u;

        // Basically disables security zone security settings with regards to ActiveX controls. New in Internet Explorer 6 Service Pack 2.
        public const uint DOCHOSTUIFLAG_LOCAL_MACHINE_ACCESS_CHECK = 0x800000u;

        // Disables support for the Windows Internet Explorer Untrusted WebPages scripting API that displays the provided URL after presenting a security warning dialog. New in Internet Explorer 6.
        public const uint DOCHOSTUIFLAG_DISABLE_UNTRUSTEDPROTOCOL = 0x1000000u;

        // Host will inform AxWebBrowser Host that host application will handle page navigation, application should not navigate to error page or any other page. New in Windows Internet Explorer 7.
        public const uint DOCHOSTUIFLAG_HOST_NAVIGATES = 0x2000000u;

        /// <summary>
        /// Bit 26 (0x4000000 = 67108864) is the highest of the four bits GetHostInfo sets.
        /// </summary>
        public const uint DOCHOSTUIFLAG_ENABLE_REDIRECT_NOTIFICATION = 0x4000000u;  // Enables redirect details for a navigation to be sent to the app via BeforeNavigate2

        // Forces the HTML selection element rendering to use windowless controls. Note Starting in Windows Internet Explorer 8, the NativeMethods::DOCHOSTUIFLAG_USE_WINDOWLESS_SELECTCONTROL flag only affects windowed mode embedded instances of Windows Internet Explorer. See also Select Element Rendering.
        public const uint DOCHOSTUIFLAG_USE_WINDOWLESS_SELECTCONTROL = 0x8000000u;

        // Forces the HTML selection element rendering to use windowed controls. Note Starting in Windows Internet Explorer 8, the NativeMethods::DOCHOSTUIFLAG_USE_WINDOWLESS_SELECTCONTROL flag only affects windowed mode embedded instances of Windows Internet Explorer. See also Select Element Rendering.
        public const uint DOCHOSTUIFLAG_USE_WINDOWED_SELECTCONTROL = 0x10000000u;

        // Enables ActiveX objects in the Window to remain active even after will be deactivated because they are in the background.
        public const uint DOCHOSTUIFLAG_ENABLE_ACTIVEX_INACTIVATE_MODE = 0x20000000u;

        // Enable DPI (Dots per inch) awere in case there DOM elements require scalling
        public const uint DOCHOSTUIFLAG_DPI_AWARE = 0x40000000u;
    }
}
