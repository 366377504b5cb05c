/*
 * String constants for jQuery UI icon names, for places where a menu or command takes an icon
 * identifier. Each value matches the part of a jQuery UI icon class that follows "ui-icon-".
 */
namespace SolviVio.Configuration.AdminConfigurations
{
	public class MenuIcon
	{
		// https://jqueryui.com/themeroller/#themeGallery
		public const string ArrowThickStop1N = "arrowthickstop-1-n";
		/// <summary>
		/// The -1-n, -1-e, -1-s and -1-w suffixes pick the north, east, south and west variants of
		/// the same glyph, and the same holds for each arrow group below.
		/// </summary>
		public const string ArrowThickStop1E = "arrowthickstop-1-e";
		public const string ArrowThickStop1S = "arrowthickstop-1-s";
		public const string ArrowThickStop1W = "arrowthickstop-1-w";
		public const string ArrowReturnThick1W = "arrowreturnthick-1-w";
		public const string ArrowReturnThick1N = "arrowreturnthick-1-n";
		public const string ArrowReturnThick1E = "arrowreturnthick-1-e";
		public const string ArrowReturnThick1S = "arrowreturnthick-1-s";
		public const string ArrowReturn1W = "arrowreturn-1-w";
		public const string ArrowReturn1N = "arrowreturn-1-n";
		public const string ArrowReturn1E = "arrowreturn-1-e";
		public const string ArrowReturn1S = "arrowreturn-1-s";
		public const string ArrowRefresh1W = "arrowrefresh-1-w";
		public const string ArrowRefresh1N = "arrowrefresh-1-n";
		public const string ArrowRefresh1E = "arrowrefresh-1-e";
		public const string ArrowRefresh1S = "arrowrefresh-1-s";
		public const string ExtLink = "extlink";
		public const string NewWin = "newwin";
		public const string Refresh = "refresh";
		public const string Shuffle = "shuffle";
		public const string TransferEW = "transfer-e-w";
		public const string TransferThickEx = "transferthick-e-w";
		public const string FolderCollapsed = "folder-collapsed";
		public const string FolderOpen = "folder-open";
		public const string Document = "document";
		public const string DocumentB = "document-b";
		public const string Note = "note";
		public const string MailClosed = "mail-closed";
		public const string MailOpen = "mail-open";
		public const string Suitcase = "suitcase";
		public const string Comment = "comment";
		public const string Person = "person";
		public const string Print = "print";
		public const string Trash = "trash";
		public const string Locked = "locked";
		public const string Unlocked = "unlocked";
		public const string Bookmark = "bookmark";
		public const string Tag = "tag";
		public const string Home = "home";
		public const string Flag = "flag";
		public const string Calculator = "calculator";
		public const string Cart = "cart";
		public const string Pencil = "pencil";
		public const string Clock = "clock";
		public const string Disk = "disk";
		public const string Calendar = "calendar";
		public const string Zoomin = "zoomin";
		public const string Zoomout = "zoomout";
		public const string Search = "search";
		public const string Wrench = "wrench";
		public const string Gear = "gear";
		public const string Heart = "heart";
		public const string Star = "star";
		public const string Link = "link";
		public const string Cancel = "cancel";
		public const string Plus = "plus";
		public const string PlusThick = "plusthick";
		public const string Minus = "minus";
		public const string MinusThick = "minusthick";
		public const string Close = "close";
		public const string CloseThick = "closethick";
		public const string Key = "key";
		public const string LightBulb = "lightbulb";
		public const string Scissors = "scissors";
		public const string Clipboard = "clipboard";
		public const string Copy = "copy";
		public const string Contact = "contact";
		public const string Image = "image";
		public const string Video = "video";
		public const string Script = "script";
		public const string Alert = "alert";
		public const string Info = "info";
		public const string Notice = "notice";
		public const string Help = "help";
		public const string Check = "check";
		public const string Bullet = "bullet";
		/// <summary>
		/// RadioOff and RadioOn are the empty and filled states of the same radio glyph.
		/// </summary>
		public const string RadioOff = "radio-off";
		public const string RadioOn = "radio-on";
		public const string PinW = "pin-w";
		public const string PinS = "pin-s";
		public const string Play = "play";
		public const string Pause = "pause";
		public const string SeekNext = "seek-next";
		public const string SeekPrev = "seek-prev";
		public const string SeekEnd = "seek-end";
		public const string SeekFirst = "seek-first";
		public const string Stop = "stop";
		public const string Eject = "eject";
		public const string VolumeOff = "volume-off";
		public const string VolumeOn = "volume-on";
		public const string Power = "power";
		public const string SignalDiag = "signal-diag";
		public const string Signal = "signal";
		/// <summary>
		/// Battery0 to Battery3 are successive levels of the same battery glyph.
		/// </summary>
		public const string Battery0 = "battery-0";
		public const string Battery1 = "battery-1";
		public const string Battery2 = "battery-2";
		public const string Battery3 = "battery-3";
		/// <summary>
		/// The circle- values are circled versions of the plain plus, minus, close, triangle,
		/// arrow, zoom and check glyphs.
		/// </summary>
		public const string CirclePlus = "circle-plus";
		public const string CircleMinus = "circle-minus";
		public const string CircleClose = "circle-close";
		public const string CircleTriangleE = "circle-triangle-e";
		public const string CircleTriangleS = "circle-triangle-s";
		public const string CircleTriangleW = "circle-triangle-w";
		public const string CircleTriangleN = "circle-triangle-n";
		public const string CircleArrowE = "circle-arrow-e";
		public const string CircleArrowS = "circle-arrow-s";
		public const string CircleArrowW = "circle-arrow-w";
		public const string CircleArrowN = "circle-arrow-n";
		public const string CircleZoomIn = "circle-zoomin";
		public const string CircleZoomOut = "circle-zoomout";
		public const string CircleCheck = "circle-check";
	}
}
