/*
 * Serves as the single palette that forms read their colours from. Entries written as
 * expression-bodied properties check UsePrilafenBrand on every read and return either the branded
 * or the neutral colour. Entries written as static readonly fields are fixed when the type
 * initialises and look the same in both modes. Color is a value type, so a control that already
 * holds a colour keeps it, and changing the flag only affects colours read afterwards, such as
 * those of forms built later.
 */
namespace AttendanceManager.Forms;

internal static class Theme
{
    /// <summary>
    /// A mutable static switch that starts true, so the branded palette applies unless something
    /// sets it to false. It raises no notification, so nothing already on screen repaints when it
    /// changes.
    /// </summary>
    internal static bool UsePrilafenBrand = true;

    // Sidebar
    public static Color Sidebar => UsePrilafenBrand ? Color.FromArgb(33, 26, 51) : Color.FromArgb(33, 37, 41);
    /// <summary>
    /// In each mode the hover and active shades step away from Sidebar so the states stay
    /// distinguishable; in branded mode the sequence runs 33,26,51, then 43,34,64, then 47,30,77.
    /// </summary>
    public static Color SidebarHover => UsePrilafenBrand ? Color.FromArgb(43, 34, 64) : Color.FromArgb(55, 65, 81);
    public static Color SidebarActive => UsePrilafenBrand ? Color.FromArgb(47, 30, 77) : Color.FromArgb(74, 85, 104);
    public static Color SidebarSubtext => UsePrilafenBrand ? Color.FromArgb(157, 147, 181) : Color.FromArgb(150, 150, 150);

    // Form backgrounds
    public static Color FormBackground => UsePrilafenBrand ? Color.FromArgb(246, 245, 250) : Color.FromArgb(240, 242, 245);
    /// <summary>
    /// In branded mode this returns the same colour as FormBackground; only the neutral mode tells
    /// the two apart.
    /// </summary>
    public static Color FormBackground2 => UsePrilafenBrand ? Color.FromArgb(246, 245, 250) : Color.FromArgb(245, 246, 248);

    // Grid
    public static Color GridHeader => UsePrilafenBrand ? Color.White : Color.FromArgb(52, 58, 64);
    /// <summary>
    /// In branded mode both header colours are white, which is why GridHeaderText turns dark in
    /// that mode. A header colour and GridHeaderText should be read under the same flag value to
    /// keep the text legible.
    /// </summary>
    public static Color GridHeaderDark => UsePrilafenBrand ? Color.White : Color.FromArgb(31, 41, 55);
    public static Color AlternatingRow => UsePrilafenBrand ? Color.FromArgb(250, 248, 255) : Color.FromArgb(248, 249, 250);
    /// <summary>
    /// In branded mode this equals AlternatingRow; the two differ only in the neutral palette.
    /// </summary>
    public static Color AlternatingRow2 => UsePrilafenBrand ? Color.FromArgb(250, 248, 255) : Color.FromArgb(245, 247, 251);
    /// <summary>
    /// Selection inverts between modes: the branded fill is light and pairs with the dark
    /// RowSelectionFore, while the neutral fill is dark and pairs with white text.
    /// </summary>
    public static Color RowSelection => UsePrilafenBrand ? Color.FromArgb(237, 224, 255) : Color.FromArgb(43, 95, 199);

    // Footer bars
    public static Color StatusBar => UsePrilafenBrand ? Color.FromArgb(33, 26, 51) : Color.FromArgb(52, 58, 64);
    public static Color SummaryBar => UsePrilafenBrand ? Color.FromArgb(240, 237, 248) : Color.FromArgb(233, 236, 239);

    // Filter panel
    public static Color FilterBackground => UsePrilafenBrand ? Color.White : Color.FromArgb(233, 236, 239);
    /// <summary>
    /// In branded mode this matches ButtonPrimary; in neutral mode it instead matches StatusBar
    /// (52,58,64).
    /// </summary>
    public static Color FilterBtnAll => UsePrilafenBrand ? Color.FromArgb(82, 0, 184) : Color.FromArgb(52, 58, 64);

    // Buttons
    public static Color ButtonPrimary => UsePrilafenBrand ? Color.FromArgb(82, 0, 184) : Color.FromArgb(0, 123, 255);
    public static Color ButtonPrimaryHover => UsePrilafenBrand ? Color.FromArgb(107, 31, 212) : Color.FromArgb(0, 105, 217);
    public static Color ButtonAccent => UsePrilafenBrand ? Color.FromArgb(123, 51, 224) : Color.FromArgb(23, 162, 184);
    /// <summary>
    /// ButtonAccent and ButtonPurple are identical in branded mode and differ only in the neutral
    /// palette.
    /// </summary>
    public static Color ButtonPurple => UsePrilafenBrand ? Color.FromArgb(123, 51, 224) : Color.FromArgb(111, 66, 193);

    // Device info panel
    public static Color DeviceInfoPanel => UsePrilafenBrand ? Color.FromArgb(33, 26, 51) : Color.FromArgb(22, 36, 66);
    public static Color DeviceInfoDivider => UsePrilafenBrand ? Color.FromArgb(43, 34, 64) : Color.FromArgb(40, 62, 105);
    public static Color DeviceInfoCaption => UsePrilafenBrand ? Color.FromArgb(157, 147, 181) : Color.FromArgb(90, 140, 210);

    // Status tints / semantics (unchanged colors)
    public static Color StatusConnected => UsePrilafenBrand ? Color.FromArgb(82, 0, 184) : Color.FromArgb(102, 16, 242);
    /// <summary>
    /// From here on, the readonly fields ignore the flag; StatusConnected above is the only entry
    /// in this group that switches.
    /// </summary>
    public static readonly Color Success = Color.FromArgb(40, 167, 69);
    public static readonly Color SuccessDark = Color.FromArgb(20, 120, 50);
    public static readonly Color Danger = Color.FromArgb(220, 53, 69);
    public static readonly Color Warning = Color.FromArgb(255, 193, 7);
    public static readonly Color Secondary = Color.FromArgb(108, 117, 125);
    public static readonly Color Orange = Color.FromArgb(255, 140, 0);
    public static readonly Color Mint = Color.FromArgb(32, 201, 151);
    public static readonly Color TintConnecting = Color.FromArgb(255, 243, 205);
    public static readonly Color TintConnected = Color.FromArgb(212, 237, 218);
    public static readonly Color TintFailed = Color.FromArgb(248, 215, 218);
    public static readonly Color TintReading = Color.FromArgb(204, 229, 255);
    public static readonly Color TintMismatch = Color.FromArgb(255, 213, 213);
    public static readonly Color TintDeviceOnly = Color.FromArgb(255, 243, 195);
    public static readonly Color TintSwOnly = Color.FromArgb(204, 229, 255);
    /// <summary>
    /// Equal in value to TintConnected, just as TintSwOnly equals TintReading. They are separate
    /// fields, so editing one leaves the other unchanged.
    /// </summary>
    public static readonly Color TintSynced = Color.FromArgb(212, 237, 218);
    public static readonly Color BadgeActive = Color.FromArgb(22, 163, 74);
    public static readonly Color BadgeInactive = Color.FromArgb(220, 38, 38);
    public static readonly Color BadgePending = Color.FromArgb(180, 83, 9);
    public static readonly Color BadgeNoAccess = Color.FromArgb(107, 114, 128);

    // Dialogs
    public static Color DialogHeader => UsePrilafenBrand ? Color.FromArgb(33, 26, 51) : Color.FromArgb(31, 41, 55);
    public static Color SyncHeader => UsePrilafenBrand ? Color.FromArgb(33, 26, 51) : Color.FromArgb(33, 37, 41);
    /// <summary>
    /// Unlike DialogHeader and SyncHeader, this is fixed, so error dialogs keep the same header in
    /// both modes.
    /// </summary>
    public static readonly Color ErrorHeader = Color.FromArgb(185, 35, 50);

    // Disabled
    public static readonly Color ButtonDisabled = Color.FromArgb(205, 205, 210);
    public static readonly Color TextDisabled = Color.FromArgb(150, 150, 155);

    // Text
    public static readonly Color TextPrimary = Color.FromArgb(33, 37, 41);
    public static readonly Color TextSecondary = Color.FromArgb(52, 58, 64);
    /// <summary>
    /// Equal in value to Secondary and TabInactiveText, which are separate fields.
    /// </summary>
    public static readonly Color TextMuted = Color.FromArgb(108, 117, 125);
    public static readonly Color TextSubtle = Color.FromArgb(173, 181, 189);

    // Surfaces
    public static readonly Color Surface = Color.White;
    public static readonly Color SurfaceRaised = Color.FromArgb(248, 249, 250);
    public static readonly Color CardBorder = Color.FromArgb(226, 232, 240);
    public static readonly Color InfoSection = Color.FromArgb(233, 236, 239);
    public static readonly Color InputReadOnly = Color.FromArgb(233, 236, 239);
    public static readonly Color FormPanel = Color.FromArgb(235, 237, 240);
    /// <summary>
    /// Unlike the fixed surface colours around it, this switches with the flag.
    /// </summary>
    public static Color Avatar => UsePrilafenBrand ? Color.FromArgb(82, 0, 184) : Color.FromArgb(59, 130, 246);

    // Attendance cell tints
    public static readonly Color TintAbsent = Color.FromArgb(255, 153, 153);
    public static readonly Color TintLate = Color.FromArgb(255, 230, 100);
    public static readonly Color TintPresent = Color.FromArgb(140, 220, 140);
    /// <summary>
    /// Shares TintPresent's value, so the two kinds of attendance cells look identical unless one
    /// of them is changed.
    /// </summary>
    public static readonly Color TintWorkOnOff = Color.FromArgb(140, 220, 140);
    public static readonly Color TintTotalRow = Color.FromArgb(210, 210, 210);

    // Sync dialog
    public static readonly Color SyncActionSync = Color.FromArgb(204, 120, 0);
    /// <summary>
    /// Holds the same value as ErrorHeader.
    /// </summary>
    public static readonly Color SyncActionRevert = Color.FromArgb(185, 35, 50);
    public static readonly Color SyncSoftVersion = Color.FromArgb(0, 86, 179);
    /// <summary>
    /// Equal to SyncActionSync and FilterDeviceOnly.
    /// </summary>
    public static readonly Color SyncDevVersion = Color.FromArgb(204, 120, 0);

    // Status filter chips
    public static readonly Color FilterMismatch = Color.FromArgb(220, 53, 69);
    public static readonly Color FilterDeviceOnly = Color.FromArgb(204, 120, 0);
    public static readonly Color FilterSwOnly = Color.FromArgb(0, 100, 210);
    public static readonly Color FilterSynced = Color.FromArgb(33, 140, 55);

    // Sidebar tabs
    public static readonly Color TabInactive = Color.FromArgb(230, 233, 236);
    public static readonly Color TabInactiveText = Color.FromArgb(108, 117, 125);
    public static readonly Color TabActiveText = Color.FromArgb(33, 37, 41);
    public static readonly Color TabBorder = Color.FromArgb(218, 224, 233);
    /// <summary>
    /// Equal in value to SurfaceRaised.
    /// </summary>
    public static readonly Color ListStripe = Color.FromArgb(248, 249, 250);

    // Profile panel
    public static Color TabIndicator => UsePrilafenBrand ? Color.FromArgb(82, 0, 184) : Color.FromArgb(0, 123, 255);
    /// <summary>
    /// Mode-dependent so that header text contrasts with GridHeader: dark on white in branded mode,
    /// white on the dark header in neutral mode.
    /// </summary>
    public static Color GridHeaderText => UsePrilafenBrand ? Color.FromArgb(122, 110, 146) : Color.White;
    /// <summary>
    /// Read under the same flag value as RowSelection; mixing the two modes would put white text on
    /// the light branded fill.
    /// </summary>
    public static Color RowSelectionFore => UsePrilafenBrand ? Color.FromArgb(46, 37, 65) : Color.White;
    public static Color NavSectionLabel => UsePrilafenBrand ? Color.FromArgb(107, 97, 130) : Color.FromArgb(108, 117, 125);
    public static Color NavAccent => UsePrilafenBrand ? Color.FromArgb(123, 51, 224) : Color.FromArgb(0, 123, 255);
    public static Color GridLine => UsePrilafenBrand ? Color.FromArgb(240, 237, 248) : Color.FromArgb(222, 226, 230);
    /// <summary>
    /// The profile foreground colours from here to the end are fixed and do not depend on the flag.
    /// </summary>
    public static readonly Color EditProfileBtn = Color.FromArgb(234, 88, 12);
    public static readonly Color ProfileNameFg = Color.FromArgb(15, 23, 42);
    public static readonly Color ProfileSubFg = Color.FromArgb(100, 116, 139);
    public static readonly Color ProfileLabelFg = Color.FromArgb(100, 116, 139);
    public static readonly Color ProfileValueFg = Color.FromArgb(31, 41, 55);
    public static readonly Color ProfileIconFg = Color.FromArgb(148, 163, 184);
    public static readonly Color ProfileHeaderFg = Color.FromArgb(156, 163, 175);
}
