/*
 * Maps UI actions and states to single-character glyph strings from one icon font, and supplies
 * the FontFamily that holds those glyphs. Each value is one UTF-16 code unit in the Unicode
 * Private Use Area. So it only shows the intended icon when the element displaying it also uses
 * Font; in any other font it shows as a missing or unrelated character. Several names share a
 * value, so there are more names than distinct glyphs.
 */
namespace BriroLia
{
    /// <summary>
    /// Because the values are const, the compiler copies them into the code that uses them. An
    /// edited code point therefore only reaches other assemblies once they are rebuilt.
    /// </summary>
    public static class Icons
    {
        // Action and Clipboard
        public const string ActionAdd = "\uE00D";
        public const string ActionRemove = "\uF161";
        public const string ActionDelete = "\uE667";
        public const string ActionEdit = "\uE82D";
        public const string ActionConfirm = "\uE45C";
        public const string ActionCancel = "\uE6CB";
        public const string ActionSave = "\uEF5F";
        public const string ActionOpen = "\uE8F9";
        public const string ActionNewDocument = "\uE6E3";
        public const string ActionCopy = "\uE5D3";
        public const string ActionDuplicate = "\uE707";
        public const string ActionUndo = "\uE1A3";
        public const string ActionRedo = "\uE12F";
        public const string ActionRefresh = "\uE0BD";
        public const string ActionExport = "\uE0ED";
        public const string ActionForward = "\uE13F";
        public const string ActionClear = "\uE863";
        public const string ActionPaste = "\uE4EE";
        public const string ActionSelectAll = "\uEFB3";

        // Navigation and Display
        public const string NavigationExpand = "\uE48A";
        public const string NavigationCollapse = "\uE484";
        public const string NavigationMenu = "\uEEEB";
        public const string DocumentPrint = "\uEEA7";
        public const string DocumentLibrary = "\uEB0C";
        public const string DocumentFolder = "\uE8DF";
        public const string DocumentAddFolder = "\uE8E1";
        public const string DocumentAddImage = "\uEA2E";
        public const string DocumentImage = "\uEA2C";
        public const string DocumentMoveToGroup = "\uE8E5";
        public const string DocumentSheet = "\uE73F";
        public const string CanvasFit = "\uF5C1";
        public const string CanvasFitSelection = "\uE93F";
        public const string CanvasActualSize = "\uEEE5";
        public const string CanvasZoomIn = "\uF5C3";
        public const string CanvasZoomOut = "\uF5C5";
        public const string CanvasPan = "\uE121";
        public const string CanvasCutPreview = "\uE613";
        /// <summary>
        /// This has the same code point as DocumentImage, so the canvas background and the image
        /// commands show one icon. The two constants are still independent, so changing one leaves
        /// the other unchanged.
        /// </summary>
        public const string CanvasBackground = "\uEA2C"; // DocumentImage
        public const string CanvasCrop = "\uE5E5";

        // Path editing and Boolean Ops
        public const string PathTrace = "\uF517";
        public const string PathSvg = "\uE6E5";
        public const string PathRectangle = "\uEF0D";
        public const string PathEllipse = "\uECD2";
        public const string PathEdit = "\uED35";
        public const string PathFinishEditing = "\uE45E";
        public const string PathUnion = "\uEFE3";
        public const string PathBakeMargin = "\uE11F";
        public const string PathCornerNode = "\uE4A4";
        public const string PathSmoothNode = "\uE28A";

        // Alignment and Transform
        public const string AlignmentLeft = "\uE041";
        public const string AlignmentCenterHorizontal = "\uE039";
        public const string AlignmentRight = "\uE043";
        public const string AlignmentTop = "\uE05D";
        public const string AlignmentCenterVertical = "\uE03B";
        public const string AlignmentBottom = "\uE037";

        public const string VisibilityShow = "\uE879"; // Eye
        public const string VisibilityHide = "\uE87F"; // EyeOff
        public const string TransformLock = "\uEB7C";
        public const string TransformUnlock = "\uEB84";
        public const string TransformReset = "\uE0C5";

        // Packing, Z-index, and Background
        public const string PackingAuto = "\uE99B";
        public const string PackingShuffle = "\uE149";
        public const string ArrangeForward = "\uEE83";
        public const string ArrangeBackward = "\uEE81";
        public const string BackgroundFill = "\uECEA";
        public const string BackgroundRemove = "\uF4BB";

        // Connectivity and Devices
        public const string DeviceUsb = "\uF47D";
        public const string DeviceBluetooth = "\uE229";
        public const string DeviceScan = "\uEB56";
        public const string DeviceConnect = "\uEE67";
        public const string DeviceSettings = "\uECC8";

        // Console, Settings, and Support
        public const string LogConsole = "\uF585"; // Console
        public const string MenuSettings = "\uEFD5"; // Settings
        public const string HelpSupport = "\uEED3"; // SupportCall
        public const string NewsAnnouncement = "\uEC02"; // MegaphoneSoundWaves

        // Status indicators
        public const string StatusInfo = "\uEA5E";
        public const string StatusWarning = "\uF519";
        public const string StatusError = "\uE86D";
        public const string StatusSuccess = "\uE45D";
        public const string StatusPending = "\uE504";
        public const string StatusCanceled = "\uE6CD";
        public const string StatusLicense = "\uE400"; // Key
        /// <summary>
        /// This has the same value as StatusInfo, so the about entry and the information status
        /// draw an identical glyph.
        /// </summary>
        public const string StatusAbout = "\uEA5E"; // Info

        /// <summary>
        /// Names from here on have no group prefix. The trailing comments only label the glyph and
        /// have no effect on the value.
        /// </summary>
        public const string SettingsInterface = "\uE67F"; // ColorSwatch
        public const string SettingsMedia = "\uE6E1"; // Film
        public const string Diagnostics = "\uEEC3"; // ShieldCheckmark
        public const string Code = "\uE54A"; // Code
        public const string Calendar = "\uE32C"; // Calendar
        public const string Person = "\uED7F"; // Person
        public const string Star = "\uF11D"; // Star
        public const string Like = "\uF425"; // ThumbsUp
        public const string Chat = "\uE416"; // Chat
        public const string Tag = "\uF23F"; // Tag
        public const string Build = "\uF5B5"; // Build
        public const string Web = "\uE977"; // Globe
        public const string Ruler = "\uEF59";
        public const string Search = "\uEF9D"; // Search
        /// <summary>
        /// A FontFamily object cannot be const, so this is a static readonly field. It is built
        /// once when the class is initialized and shared by every user. The ms-appx URI loads the
        /// font file packaged with the app, and the text after the # selects the family inside that
        /// file. The glyph constants above only render as intended when a text element's font is
        /// set to this field.
        /// </summary>
        public static readonly global::Microsoft.UI.Xaml.Media.FontFamily Font = new global::Microsoft.UI.Xaml.Media.FontFamily("ms-appx:///Assets/Fonts/FluentSystemIcons-Resizable.ttf#FluentSystemIcons-Resizable");
    }
}
