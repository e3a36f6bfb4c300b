/*
 * Holds the app's shared images and colors as static read-only fields, so every view reads from
 * one set of values. Each image is loaded with ImageSource.FromResource from a PNG embedded in the
 * assembly, named by namespace, folder path and file name joined by dots. Colors come from
 * Color.FromRgb, Color.FromHex, the built-in Color constants, or a copy of an earlier field. The
 * fields are set once, top to bottom, when the class is first used, and cannot be reassigned
 * afterwards, so any field that copies another must stay below the one it copies.
 */
using Xamarin.Forms;

namespace SuperWingman.Graphics {
    /// <summary>
    /// A static class cannot be instantiated, so every member is reached through Art and shared
    /// app-wide. Each image field holds one ImageSource object that is handed to every view that
    /// uses it.
    /// </summary>
    public static class Art {
        /// <summary>
        /// Resource names are matched exactly, case included. Moving, renaming or recasing a PNG
        /// under Graphics/ChannelGraphics therefore means editing its string here. The ON/OFF pairs
        /// in this group differ only in the file they load; choosing which one to show is left to
        /// the code that reads them.
        /// </summary>
        public static readonly ImageSource ARM_LOCK_ON = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.ArmLockRed.png");
        public static readonly ImageSource ARM_LOCK_OFF = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.ArmLockGray.png");

        /// <summary>
        /// Mute-lock has three images rather than a pair: two "on" variants, blue and dark blue,
        /// plus a gray "off".
        /// </summary>
        public static readonly ImageSource MUTE_LOCK_ON = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.MuteLockBlue.png");
        public static readonly ImageSource MUTE_LOCK_ON_DARK_BLUE = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.MuteLockDarkBlue.png");
        public static readonly ImageSource MUTE_LOCK_OFF = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.MuteLockGray.png");

        public static readonly ImageSource L_ARM_ON = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.LArmOn.png");
        public static readonly ImageSource L_ARM_OFF = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.LArmOff.png");

        public static readonly ImageSource R_ARM_ON = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.RArmOn.png");
        public static readonly ImageSource R_ARM_OFF = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.RArmOff.png");

        public static readonly ImageSource MUTE_ON = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.MuteButtonOn.png");
        public static readonly ImageSource MUTE_OFF = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.MuteButtonOff.png");

        public static readonly ImageSource ARM_ON = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.ArmButtonOn.png");
        public static readonly ImageSource ARM_OFF = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.ArmButtonOff.png");

        /// <summary>
        /// The small arm images load their own files (ArmSmallRed/ArmSmallGray), separate from
        /// ARM_ON/ARM_OFF, so changing one pair leaves the other as it was.
        /// </summary>
        public static readonly ImageSource ARM_ON_SMALL = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.ArmSmallRed.png");
        public static readonly ImageSource ARM_OFF_SMALL = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.ArmSmallGray.png");

        public static readonly ImageSource SOLO_ON = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.SoloButtonOn.png");
        public static readonly ImageSource SOLO_OFF = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.SoloButtonOff.png");

        /// <summary>
        /// These two load lowercase file names, and the strings must keep that casing to match the
        /// embedded resources.
        /// </summary>
        public static readonly ImageSource CHANNEL_NAMES = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.chnames.png");
        public static readonly ImageSource CHANNEL_MUTES = ImageSource.FromResource("SuperWingman.Graphics.ChannelGraphics.chmutes.png");

        //Main Controls
        public static readonly ImageSource CONNECT_ORANGE = ImageSource.FromResource("SuperWingman.Graphics.MainControls.ConnectButton.png");
        /// <summary>
        /// Connect has three color variants. The orange field loads the file with no color suffix,
        /// while green and white load the suffixed files.
        /// </summary>
        public static readonly ImageSource CONNECT_GREEN = ImageSource.FromResource("SuperWingman.Graphics.MainControls.ConnectButton_Green.png");
        public static readonly ImageSource CONNECT_WHITE = ImageSource.FromResource("SuperWingman.Graphics.MainControls.ConnectButton_white.png");
        public static readonly ImageSource FALSE_TAKE = ImageSource.FromResource("SuperWingman.Graphics.MainControls.FalseButton.png");
        public static readonly ImageSource CIRCLE_TAKE = ImageSource.FromResource("SuperWingman.Graphics.MainControls.at_Button.png");
        /// <summary>
        /// In the REC, STOP and PLAY pairs, the colored image is the un-suffixed file and the white
        /// one ends in _white.
        /// </summary>
        public static readonly ImageSource REC_RED = ImageSource.FromResource("SuperWingman.Graphics.MainControls.RecButton.png");
        public static readonly ImageSource REC_WHITE = ImageSource.FromResource("SuperWingman.Graphics.MainControls.RecButton_white.png");
        public static readonly ImageSource STOP_RED = ImageSource.FromResource("SuperWingman.Graphics.MainControls.StopButton.png");
        public static readonly ImageSource STOP_WHITE = ImageSource.FromResource("SuperWingman.Graphics.MainControls.StopButton_white.png");
        public static readonly ImageSource PLAY_GREEN = ImageSource.FromResource("SuperWingman.Graphics.MainControls.PlayButton.png");
        public static readonly ImageSource PLAY_WHITE = ImageSource.FromResource("SuperWingman.Graphics.MainControls.PlayButton_white.png");
        /// <summary>
        /// Rewind and fast-forward are the other way round from the buttons above: the white image
        /// is the un-suffixed file and the blue one ends in _blue.
        /// </summary>
        public static readonly ImageSource REWIND_WHITE = ImageSource.FromResource("SuperWingman.Graphics.MainControls.rewind.png");
        public static readonly ImageSource REWIND_BLUE = ImageSource.FromResource("SuperWingman.Graphics.MainControls.rewind_blue.png");
        public static readonly ImageSource FFORWARD_WHITE = ImageSource.FromResource("SuperWingman.Graphics.MainControls.fastforward.png");
        public static readonly ImageSource FFORWARD_BLUE = ImageSource.FromResource("SuperWingman.Graphics.MainControls.fastforward_blue.png");
        /// <summary>
        /// Q is a single image with no on/off or color partner.
        /// </summary>
        public static readonly ImageSource Q = ImageSource.FromResource("SuperWingman.Graphics.MainControls.QButton.png");

        //Png Icons
        public static readonly ImageSource _1_12Gray = ImageSource.FromResource("SuperWingman.Graphics.icons.1-12gray.png");
        /// <summary>
        /// C# identifiers cannot start with a digit or contain a hyphen, so icon names built from
        /// channel ranges get a leading underscore and use underscores for hyphens. For example,
        /// the file 1-12white.png becomes the field _1_12White.
        /// </summary>
        public static readonly ImageSource _1_12White = ImageSource.FromResource("SuperWingman.Graphics.icons.1-12white.png");

        public static readonly ImageSource _1_16Gray = ImageSource.FromResource("SuperWingman.Graphics.icons.1-16gray.png");
        public static readonly ImageSource _1_16White = ImageSource.FromResource("SuperWingman.Graphics.icons.1-16white.png");

        public static readonly ImageSource _1_32Gray = ImageSource.FromResource("SuperWingman.Graphics.icons.1-32gray.png");
        public static readonly ImageSource _1_32White = ImageSource.FromResource("SuperWingman.Graphics.icons.1-32white.png");

        public static readonly ImageSource _17_24Gray = ImageSource.FromResource("SuperWingman.Graphics.icons.17-24gray.png");
        public static readonly ImageSource _17_24White = ImageSource.FromResource("SuperWingman.Graphics.icons.17-24white.png");

        public static readonly ImageSource _17_32Gray = ImageSource.FromResource("SuperWingman.Graphics.icons.17-32gray.png");
        public static readonly ImageSource _17_32White = ImageSource.FromResource("SuperWingman.Graphics.icons.17-32white.png");

        public static readonly ImageSource _1_8Gray = ImageSource.FromResource("SuperWingman.Graphics.icons.1-8gray.png");
        public static readonly ImageSource _1_8White = ImageSource.FromResource("SuperWingman.Graphics.icons.1-8white.png");

        public static readonly ImageSource _25_32Gray = ImageSource.FromResource("SuperWingman.Graphics.icons.25-32gray.png");
        public static readonly ImageSource _25_32White = ImageSource.FromResource("SuperWingman.Graphics.icons.25-32white.png");

        public static readonly ImageSource _9_16Gray = ImageSource.FromResource("SuperWingman.Graphics.icons.9-16gray.png");
        public static readonly ImageSource _9_16White = ImageSource.FromResource("SuperWingman.Graphics.icons.9-16white.png");

        /// <summary>
        /// The gray and white files here differ in casing (Busesgray versus buseswhite), and each
        /// string follows its own file.
        /// </summary>
        public static readonly ImageSource BusesGray = ImageSource.FromResource("SuperWingman.Graphics.icons.Busesgray.png");
        public static readonly ImageSource BusesWhite = ImageSource.FromResource("SuperWingman.Graphics.icons.buseswhite.png");

        public static readonly ImageSource InfoGray = ImageSource.FromResource("SuperWingman.Graphics.icons.Infogray.png");
        public static readonly ImageSource InfoWhite = ImageSource.FromResource("SuperWingman.Graphics.icons.Infowhite.png");

        /// <summary>
        /// The same mixed casing holds for Outputs, Reports, Returns and TakeList below: each
        /// string must keep its file's exact case, whatever the field name says.
        /// </summary>
        public static readonly ImageSource OutputsGray = ImageSource.FromResource("SuperWingman.Graphics.icons.Outputsgray.png");
        public static readonly ImageSource OutputsWhite = ImageSource.FromResource("SuperWingman.Graphics.icons.outputswhite.png");

        public static readonly ImageSource PrefsGray = ImageSource.FromResource("SuperWingman.Graphics.icons.Prefsgray.png");
        public static readonly ImageSource PrefsWhite = ImageSource.FromResource("SuperWingman.Graphics.icons.Prefswhite.png");

        public static readonly ImageSource ReportsGray = ImageSource.FromResource("SuperWingman.Graphics.icons.reportsgray.png");
        public static readonly ImageSource ReportsWhite = ImageSource.FromResource("SuperWingman.Graphics.icons.reportswhite.png");

        public static readonly ImageSource ReturnsGray = ImageSource.FromResource("SuperWingman.Graphics.icons.Returnsgray.png");
        public static readonly ImageSource ReturnsWhite = ImageSource.FromResource("SuperWingman.Graphics.icons.returnswhite.png");

        public static readonly ImageSource TakeListGray = ImageSource.FromResource("SuperWingman.Graphics.icons.takelistgray.png");
        public static readonly ImageSource TakeListWhite = ImageSource.FromResource("SuperWingman.Graphics.icons.takelistwhite.png");

        public static readonly ImageSource _8chGray = ImageSource.FromResource("SuperWingman.Graphics.icons.8chgray.png");
        public static readonly ImageSource _8chWhite = ImageSource.FromResource("SuperWingman.Graphics.icons.8chwhite.png");

        public static readonly ImageSource _16chGray = ImageSource.FromResource("SuperWingman.Graphics.icons.16chgray.png");
        public static readonly ImageSource _16chWhite = ImageSource.FromResource("SuperWingman.Graphics.icons.16chwhite.png");

        /// <summary>
        /// Play has four images: the gray/white pair plus green-marked versions of each, which come
        /// from the -green files.
        /// </summary>
        public static readonly ImageSource PlayGray = ImageSource.FromResource("SuperWingman.Graphics.icons.Playgray.png");
        public static readonly ImageSource PlayWhite = ImageSource.FromResource("SuperWingman.Graphics.icons.Playwhite.png");
        public static readonly ImageSource PlayGrayGreen = ImageSource.FromResource("SuperWingman.Graphics.icons.Playgray-green.png");
        public static readonly ImageSource PlayWhiteGreen = ImageSource.FromResource("SuperWingman.Graphics.icons.Playwhite-green.png");

        public static readonly ImageSource RoutingGray = ImageSource.FromResource("SuperWingman.Graphics.icons.routinggray.png");
        public static readonly ImageSource RoutingWhite = ImageSource.FromResource("SuperWingman.Graphics.icons.routingwhite.png");

        public static readonly ImageSource BusOutGray = ImageSource.FromResource("SuperWingman.Graphics.icons.bus_out_gray.png");
        public static readonly ImageSource BusOutWhite = ImageSource.FromResource("SuperWingman.Graphics.icons.bus_out_white.png");

        /// <summary>
        /// The string decides which file loads, not the field name. _5_12Gray loads "5-12grey.png",
        /// and _13_20Grey below loads "13-20gray.png", so the spelling of gray or grey in a field
        /// name does not tell you the file name.
        /// </summary>
        public static readonly ImageSource _5_12Gray = ImageSource.FromResource("SuperWingman.Graphics.icons.5-12grey.png");
        public static readonly ImageSource _5_12White = ImageSource.FromResource("SuperWingman.Graphics.icons.5-12white.png");

        public static readonly ImageSource _13_20Grey = ImageSource.FromResource("SuperWingman.Graphics.icons.13-20gray.png");
        public static readonly ImageSource _13_20White = ImageSource.FromResource("SuperWingman.Graphics.icons.13-20white.png");

        //Power Status Icons
        public static readonly ImageSource BatteryEmptyOff = ImageSource.FromResource("SuperWingman.Graphics.Power.Battery-Empty-Off.png");
        /// <summary>
        /// The power icons are six separate images with no gray/white pairing. Battery-empty has
        /// off, plain and red forms, and charging has normal, done and error forms.
        /// </summary>
        public static readonly ImageSource BatteryEmpty = ImageSource.FromResource("SuperWingman.Graphics.Power.Battery-Empty.png");
        public static readonly ImageSource BatteryEmptyRed = ImageSource.FromResource("SuperWingman.Graphics.Power.Battery-Empty-Red.png");
        public static readonly ImageSource Charging = ImageSource.FromResource("SuperWingman.Graphics.Power.Charging.png");
        public static readonly ImageSource ChargingDone = ImageSource.FromResource("SuperWingman.Graphics.Power.ChargingDone.png");
        public static readonly ImageSource ChargingError = ImageSource.FromResource("SuperWingman.Graphics.Power.ChargingError.png");

        //Misc Graphics
        public static readonly ImageSource CURRENT_LABEL = ImageSource.FromResource("SuperWingman.Graphics.Misc.CURRENT.png");
        /// <summary>
        /// The label, logo and identify images come from the Misc folder. BLE_IDENTIFY loads a file
        /// whose name differs from the field name.
        /// </summary>
        public static readonly ImageSource NEXT_LABEL = ImageSource.FromResource("SuperWingman.Graphics.Misc.NEXT.png");
        public static readonly ImageSource COMPANY_LOGO = ImageSource.FromResource("SuperWingman.Graphics.Misc.RenveVex-LogoBlack.png");
        public static readonly ImageSource BLE_IDENTIFY = ImageSource.FromResource("SuperWingman.Graphics.Misc.aboutIconWhite.png");

        //Colors
       
       

        public static readonly Color GeneralButtonBackgroundColor = Color.FromHex("525252");


        //Frame Backgrounds
        public static readonly Color FrameBackground = Color.FromRgb(29, 29, 29);
        /// <summary>
        /// FromRgb takes red, green and blue as 0–255, and equal parts give a gray, so the lower
        /// the number the darker the gray. Worked through: NavBarBackground (22) is darker than
        /// FrameBackground (29), which is darker than MainBackground (48), and TCFrameBackground
        /// below (0, 0, 0) is black. GeneralButtonBackgroundColor above and MediumGray near the end
        /// both use "525252", so they are two separate fields holding one color; editing one does
        /// not change the other.
        /// </summary>
        public static readonly Color MainBackground = Color.FromRgb(48, 48, 48);
        public static readonly Color NavBarBackground = Color.FromRgb(22, 22, 22);
        public static readonly Color TakeEntryGray = Color.FromRgb(65, 65, 65);
        public static readonly Color TCFrameBackground = Color.FromRgb(0, 0, 0);
        public static readonly Color MeterFrameBackground = Color.FromRgb(34, 34, 34);




        /// <summary>
        /// ChannelVIew Colors
        /// </summary>
        //Mute Button
        public static readonly Color CHANNEL_MUTED_COLOR = Color.FromRgb(23, 87, 199);
        /// <summary>
        /// The not-muted color and ChannelButtonColor below are both the built-in Color.Black
        /// rather than a FromRgb value.
        /// </summary>
        public static readonly Color CHANNEL_NOT_MUTED_COLOR = Color.Black;


        public static readonly Color ChannelButtonColor = Color.Black;


        //Solo Colors


        public static readonly Color ChannelSoloColor = Color.FromHex("ffac3d");


        /// <summary>
        /// FromHex is given six hex digits with no leading '#', read as red, green and blue pairs,
        /// the same form as every other FromHex call in this class.
        /// </summary>
        public static readonly Color SoloToggleColor = Color.FromHex("f57c20");

        //Text Colors
        public static readonly Color WhiteText = Color.FromRgb(255, 255, 255);
        /// <summary>
        /// TakeEntryText copies WhiteText, which works only because WhiteText is initialized on the
        /// line above. If this line were moved above WhiteText, it would read the field before it
        /// is set and keep the default Color.
        /// </summary>
        public static readonly Color TakeEntryText = WhiteText;
        public static readonly Color NextLabel = Color.FromRgb(248, 128, 7);

        //TCColors
        public static readonly Color TCPlayColor = Color.FromRgb(89, 192, 5);
        public static readonly Color TCRecColor = Color.FromRgb(175, 0, 3);
        /// <summary>
        /// TCStopColor copies TCFrameBackground, so the stop color is the same black as the
        /// timecode frame, and changing the frame color changes it too. It must stay below
        /// TCFrameBackground for the same ordering reason as TakeEntryText.
        /// </summary>
        public static readonly Color TCStopColor = TCFrameBackground;
        public static readonly Color TCPendColor = Color.FromRgb(253, 156, 47);

      
        /// <summary>
        /// RewFFBlue is a Color value and is separate from the REWIND_BLUE and FFORWARD_BLUE
        /// images, which carry their own colors in the PNG files.
        /// </summary>
        public static readonly Color RewFFBlue = Color.FromRgb(19, 63, 187);

        public static readonly Color BlackText = Color.Black;


        //Take List Colors
        public static readonly Color TakeListDataLabel = Color.FromRgb(76, 217, 100);

        //ChannelView Colors
        public static readonly Color ChannelOffBackgroundColor = Color.Black;
        /// <summary>
        /// The off and on channel states share a black background and differ only in text color:
        /// off uses gray 106, 107, 107, and on uses white.
        /// </summary>
        public static readonly Color ChannelOffTextColor = Color.FromRgb(106, 107, 107);

        /// <summary>
        /// Art.WhiteText is the same field as WhiteText; the class prefix changes nothing. As with
        /// TakeEntryText, this copy depends on WhiteText being declared above it.
        /// </summary>
        public static readonly Color ChannelOnTextColor = Art.WhiteText;
        public static readonly Color ChannelOnBackgroundColor = Color.Black;

        //ChannelSettings
        public static readonly Color ChannelSettingsBackgroundColor = Color.Gray;

        //Misc Colors
        public static readonly Color White = Color.FromHex("FFFFFF");

        //NEW MuteButtonColors
        public static readonly Color MuteButtonBG = Color.FromHex("42adf5");
        /// <summary>
        /// White, declared above, builds its value from "FFFFFF", which is the same 255, 255, 255
        /// as WhiteText built with FromRgb. The two are equal colors held in separate fields.
        /// </summary>
        public static readonly Color MuteButtonOn = Color.FromHex("0c8adf");

        //New ArmButtonColors
        public static readonly Color ArmButtonBG = Color.FromHex("e34542");

        /// <summary>
        /// TakeListColors
        /// </summary>
        //RecordLabel
        public static readonly Color CurrentTakeText = Color.FromHex("4CD964");
        /// <summary>
        /// CurrentTakeText's "4CD964" is the same color as TakeListDataLabel's FromRgb(76, 217,
        /// 100): hex 4C is 76, D9 is 217 and 64 is 100. Each is stored on its own, so keeping them
        /// matched means editing both.
        /// </summary>
        public static readonly Color NextTakeText = Color.FromHex("FF9500");
        /// <summary>
        /// Internal fields, unlike the public ones, can be read only from code in the same
        /// assembly.
        /// </summary>
        internal static readonly Color TakeRecordColor = Color.Red;

        //Channel Arm Button Color
        public static readonly Color TrackArmButtonColor = Color.FromRgb(190, 0, 0);

        //Routing Colors
        internal static readonly Color RoutingFromColor = Color.FromHex("5337c2");
        /// <summary>
        /// The routing colors are all internal and all built from six-digit hex strings.
        /// </summary>
        internal static readonly Color RoutingToColor = Color.FromHex("745252");
        internal static readonly Color NotRoutedColor = Color.FromHex("666666");
        internal static readonly Color PreFadeColor = Color.FromHex("6aa84f");
        internal static readonly Color PostFadeColor = Color.FromHex("ff9900");
        internal static readonly Color SendColor = Color.FromHex("a4c2f4");
        internal static readonly Color RoutedColor = Color.FromHex("1155cc");
        internal static readonly Color NotSelectableColor = Color.FromHex("09090a");

        //OutputMute button Color

        internal static readonly Color OutputMuteColor = Color.FromHex("30D444");

        //Quick List View Color
        internal static readonly Color MediumGray = Color.FromHex("525252");

    }



}
