/*
 * Declares every control of the main window as a field built by its own initializer, grouped by
 * screen area from the header down to the communication view, and then attaches each interactive
 * control to its event handler in InitializeComponent. Field initializers run before any
 * constructor body, so every control already exists and is non-null when InitializeComponent
 * subscribes to it. The private readonly fields are all buttons and cannot be reassigned, so the
 * instance that receives a handler stays the one held in the field. Several handlers are shared by
 * more than one control, so those handlers must either tell their sources apart by sender or treat
 * them alike.
 */
using System.IO;
using System.Media;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Wpf;
using WelneRix.Acars;
using WelneRix.Audio;
using WelneRix.Sim;
using Ellipse = System.Windows.Shapes.Ellipse;
using WelneRix.Xplane;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using ListBox = System.Windows.Controls.ListBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Image = System.Windows.Controls.Image;
using UniformGrid = System.Windows.Controls.Primitives.UniformGrid;
using Brushes = System.Windows.Media.Brushes;
using RadioButton = System.Windows.Controls.RadioButton;
using MediaColor = System.Windows.Media.Color;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;

namespace WelneRix.Ui
{
    public partial class MainWindow : Window
    {
        // ── Header, invite banner and status
        internal Button DndPill = new Button();
        internal Path DndIcon = new Path();
        internal TextBlock DndText = new TextBlock();
        internal TextBlock AirlineText = new TextBlock();
        /// <summary>
        /// ChangeAirlineButton, like the other internal controls, is not readonly. Assigning a new
        /// control to it after InitializeComponent has run would leave ChangeAirline_Click attached
        /// to the discarded instance, and the new button would not respond.
        /// </summary>
        internal Button ChangeAirlineButton = new Button();
        internal TextBlock PilotText = new TextBlock();
        internal Border InviteBanner = new Border();
        /// <summary>
        /// The accept and decline buttons each get their own Click handler, so neither handler
        /// needs to check which button was pressed.
        /// </summary>
        internal Button InviteAcceptButton = new Button();
        internal Button InviteDeclineButton = new Button();
        internal TextBlock InviteTitle = new TextBlock();
        internal TextBlock InviteDetail = new TextBlock();
        internal Ellipse SimDot = new Ellipse();
        internal TextBlock SimText = new TextBlock();
        internal TextBlock UploadText = new TextBlock();
        internal TextBlock VersionText = new TextBlock();

        // ── Navigation menu
        internal Border Menu = new Border();
        /// <summary>
        /// Each menu button has its own Click handler. NavRoutes_Click is also wired to
        /// NoFlightRoutesButton, so a change to it affects both places.
        /// </summary>
        internal Button NavFlight = new Button();
        internal Button NavRoutes = new Button();
        internal Button NavEfb = new Button();
        internal Button NavAtc = new Button();
        internal Border AtcOffTag = new Border();
        internal Button NavComm = new Button();
        internal Border CommBadge = new Border();
        internal TextBlock CommBadgeText = new TextBlock();
        internal Button NavProfile = new Button();
        internal Button NavSettings = new Button();

        // ── Content grid and map
        internal Grid ContentGrid = new Grid();
        internal ColumnDefinition MapCol = new ColumnDefinition();
        internal RowDefinition MapRow = new RowDefinition();
        internal RowDefinition SplitRow = new RowDefinition();
        /// <summary>
        /// Only DragCompleted is handled, so MapSplitter_DragCompleted runs once when the user
        /// releases the splitter rather than on every step of the drag.
        /// </summary>
        internal GridSplitter MapSplitter = new GridSplitter();
        internal Border MapPane = new Border();
        internal WebView2 Map = new WebView2();
        internal TextBlock MapNote = new TextBlock();
        internal Grid ViewsGrid = new Grid();
        internal StackPanel SectionHead = new StackPanel();
        internal Border ProfileCard = new Border();
        internal Grid ProfileGrid = new Grid();
        internal StackPanel SubTabs = new StackPanel();
        internal Grid ViewHost = new Grid();

        // ── Login
        internal Grid LoginView = new Grid();
        internal TextBox LoginUser = new TextBox();
        /// <summary>
        /// Login can start from two handlers: LoginPin_KeyDown on any key pressed in the PIN box,
        /// and Login_Click on the button.
        /// </summary>
        internal PasswordBox LoginPin = new PasswordBox();
        internal Button LoginButton = new Button();
        internal TextBlock LoginError = new TextBlock();

        // ── Welcome and summary
        internal Grid WelcomeView = new Grid();
        internal Canvas SnowCanvas = new Canvas();
        internal TextBlock HelloText = new TextBlock();
        internal UniformGrid AirlineTiles = new UniformGrid();
        internal Border LastFlightCard = new Border();
        internal Grid LastFlightGrid = new Grid();
        internal ScrollViewer SummaryView = new ScrollViewer();
        internal StackPanel SummaryPanel = new StackPanel();

        // ── Routes, charter and wet lease
        internal Grid RoutesView = new Grid();
        internal TextBlock RoutesTitle = new TextBlock();
        /// <summary>
        /// FilterDep and FilterQ share Filter_KeyDown, while FilterAirline uses SelectionChanged.
        /// WPF also raises SelectionChanged when code sets the selection, not only when the user
        /// picks an entry.
        /// </summary>
        internal TextBox FilterDep = new TextBox();
        internal StackPanel AirlineFilterBox = new StackPanel();
        internal ComboBox FilterAirline = new ComboBox();
        internal TextBox FilterQ = new TextBox();
        private readonly Button SearchButton = new Button();
        /// <summary>
        /// The charter and wet-lease toggles each have a separate Click handler.
        /// </summary>
        internal Button CharterToggle = new Button();
        internal Button WetLeaseToggle = new Button();
        internal TextBlock RoutesInfo = new TextBlock();
        internal Border CharterBar = new Border();
        /// <summary>
        /// CharterAirlineBox and WetLeaseAirlineBox each react through SelectionChanged, which also
        /// fires when code changes their selection.
        /// </summary>
        internal ComboBox CharterAirlineBox = new ComboBox();
        internal ComboBox CharterDepBox = new ComboBox();
        internal TextBox CharterArrBox = new TextBox();
        private readonly Button CharterPlanButton = new Button();
        internal TextBlock CharterInfo = new TextBlock();
        internal Border WetLeaseBar = new Border();
        internal ComboBox WetLeaseAirlineBox = new ComboBox();
        internal ComboBox WetLeaseRouteBox = new ComboBox();
        private readonly Button WetLeasePlanButton = new Button();
        internal TextBlock WetLeaseInfo = new TextBlock();
        /// <summary>
        /// RoutesGrid_SelectionChanged also fires when code changes the selection or clears it.
        /// </summary>
        internal DataGrid RoutesGrid = new DataGrid();

        // ── Flight planning
        internal Border PlanPanel = new Border();
        internal TextBlock PlanTitle = new TextBlock();
        internal ComboBox AircraftBox = new ComboBox();
        internal Button CancelAiButton = new Button();
        internal TextBlock PaxLabel = new TextBlock();
        /// <summary>
        /// PaxBox and CargoBox share Digits_PreviewTextInput. PreviewTextInput is a tunnelling
        /// event, so the handler sees typed text before the box inserts it.
        /// </summary>
        internal TextBox PaxBox = new TextBox();
        internal StackPanel CargoPanel = new StackPanel();
        internal TextBlock CargoLabel = new TextBlock();
        internal TextBox CargoBox = new TextBox();
        /// <summary>
        /// CargoUnit_Changed is the only handler on the unit box and runs whenever its selection
        /// changes, whether by the user or by code.
        /// </summary>
        internal ComboBox CargoUnitBox = new ComboBox();
        internal Button RandomLoadButton = new Button();
        private readonly Button PlanSimBriefButton = new Button();
        internal Button LoadOfpButton = new Button();
        internal Button StartButton = new Button();
        internal Button VatsimButton = new Button();
        /// <summary>
        /// PlanTypes is a Run, a text inline rather than a standalone element. No handler is wired
        /// to it, and it exists only to carry text.
        /// </summary>
        internal System.Windows.Documents.Run PlanTypes = new System.Windows.Documents.Run();
        internal TextBlock BookingText = new TextBlock();
        internal TextBlock OfpText = new TextBlock();
        internal TextBlock ReadyText = new TextBlock();
        internal TextBlock PlanWarn = new TextBlock();
        internal TextBlock TechText = new TextBlock();

        // ── Intro and planner
        internal Grid IntroView = new Grid();
        internal WebView2 IntroWeb = new WebView2();
        internal TextBlock IntroNote = new TextBlock();
        internal Grid PlannerView = new Grid();
        /// <summary>
        /// PlannerLoadButton is internal, while the browser and back buttons are private readonly.
        /// All three get their own Click handler.
        /// </summary>
        internal Button PlannerLoadButton = new Button();
        private readonly Button PlannerBrowserButton = new Button();
        private readonly Button PlannerBackButton = new Button();
        internal TextBlock PlannerTitle = new TextBlock();
        internal TextBlock PlannerStatus = new TextBlock();
        internal WebView2 Planner = new WebView2();
        internal TextBlock PlannerNote = new TextBlock();

        // ── Active flight
        internal Grid FlightView = new Grid();
        internal StackPanel NoFlightPanel = new StackPanel();
        /// <summary>
        /// NoFlightRoutesButton reuses NavRoutes_Click, so pressing it does the same as pressing
        /// NavRoutes in the menu.
        /// </summary>
        private readonly Button NoFlightRoutesButton = new Button();
        internal Grid FlightPanel = new Grid();
        internal Border FLogoChip = new Border();
        internal Image FLogo = new Image();
        internal TextBlock FCallsign = new TextBlock();
        internal TextBlock FRoute = new TextBlock();
        internal TextBlock FPhase = new TextBlock();
        internal Border FStandChip = new Border();
        internal TextBlock FStand = new TextBlock();
        internal TextBlock FAircraft = new TextBlock();
        internal TextBlock FOnBehalf = new TextBlock();
        /// <summary>
        /// VAlt through VOn are plain text blocks with no handlers.
        /// </summary>
        internal TextBlock VAlt = new TextBlock();
        internal TextBlock VGs = new TextBlock();
        internal TextBlock VVs = new TextBlock();
        internal TextBlock VFuel = new TextBlock();
        internal TextBlock VDist = new TextBlock();
        internal TextBlock VOff = new TextBlock();
        internal TextBlock VTo = new TextBlock();
        internal TextBlock VLdg = new TextBlock();
        internal TextBlock VRate = new TextBlock();
        internal TextBlock VOn = new TextBlock();
        internal ListBox EventsList = new ListBox();
        internal ListBox FlagsList = new ListBox();

        // ── Crew and boarding
        internal Border CrewBar = new Border();
        internal StackPanel CrewInvitePanel = new StackPanel();
        /// <summary>
        /// A key in CrewIdBox goes to CrewId_KeyDown, while CrewInviteButton uses CrewInvite_Click,
        /// so crew invites can start from either handler.
        /// </summary>
        internal TextBox CrewIdBox = new TextBox();
        internal ComboBox CrewRoleBox = new ComboBox();
        internal Button CrewInviteButton = new Button();
        internal StackPanel CrewButtons = new StackPanel();
        internal Button CrewSwapButton = new Button();
        internal Button CrewRemoveButton = new Button();
        internal TextBlock CrewTitle = new TextBlock();
        internal TextBlock CrewText = new TextBlock();
        internal Border BoardingBar = new Border();
        /// <summary>
        /// The three boarding buttons each have their own Click handler.
        /// </summary>
        internal Button BoardPauseButton = new Button();
        internal Button BoardNowButton = new Button();
        internal Button BoardFinishButton = new Button();
        internal TextBlock BoardingText = new TextBlock();
        /// <summary>
        /// FileButton runs FilePirep_Click, CancelFlightButton runs CancelFlight_Click and
        /// PaxButton runs Passengers_Click.
        /// </summary>
        internal Button FileButton = new Button();
        private readonly Button CancelFlightButton = new Button();
        internal Button PaxButton = new Button();
        internal TextBlock FileHint = new TextBlock();

        // ── Logbook and history
        internal ScrollViewer LogbookView = new ScrollViewer();
        private readonly Button LogbookPdfButton = new Button();
        private readonly Button LogbookCsvButton = new Button();
        private readonly Button LogbookRefreshButton = new Button();
        internal TextBlock LogbookInfo = new TextBlock();
        internal StackPanel LogbookPanel = new StackPanel();
        internal Grid HistoryView = new Grid();
        internal Grid HistoryListPane = new Grid();
        private readonly Button HistoryRefreshButton = new Button();
        internal TextBlock HistoryInfo = new TextBlock();
        /// <summary>
        /// HistoryGrid_SelectionChanged also fires when code reloads or clears the grid's
        /// selection.
        /// </summary>
        internal DataGrid HistoryGrid = new DataGrid();
        internal ScrollViewer HistoryDetail = new ScrollViewer();
        internal StackPanel HistoryPanel = new StackPanel();
        internal ScrollViewer InfoView = new ScrollViewer();
        internal StackPanel InfoPanel = new StackPanel();

        // ── EFB
        internal Grid EfbView = new Grid();
        internal WebView2 Efb = new WebView2();
        internal TextBlock EfbNote = new TextBlock();

        // ── Settings
        internal ScrollViewer SettingsView = new ScrollViewer();
        internal TextBox SimBriefBox = new TextBox();
        private readonly Button SaveSimBriefButton = new Button();
        private readonly Button FindSimBriefIdButton = new Button();
        /// <summary>
        /// The three simulator radio buttons share SimMode_Checked, and only Checked is wired. The
        /// handler therefore runs for the newly chosen button and not for the one it replaces. WPF
        /// raises Checked when code sets IsChecked too, so loading a saved choice also runs the
        /// handler.
        /// </summary>
        internal RadioButton SimAuto = new RadioButton();
        internal RadioButton SimFsuipc = new RadioButton();
        internal RadioButton SimXplane = new RadioButton();
        internal TextBox XpPortBox = new TextBox();
        private readonly Button SaveXpPortButton = new Button();
        /// <summary>
        /// The traffic radio buttons follow the same pattern as the simulator buttons: one shared
        /// handler, Checked only, and it also fires when the choice is set in code.
        /// </summary>
        internal RadioButton TrafficOff = new RadioButton();
        internal RadioButton TrafficHuman = new RadioButton();
        internal RadioButton TrafficAll = new RadioButton();
        internal TextBlock TrafficStatusText = new TextBlock();
        /// <summary>
        /// ShowParkedBox wires both Checked and Unchecked to one handler, so the handler runs on
        /// every change of state, including changes made in code.
        /// </summary>
        internal CheckBox ShowParkedBox = new CheckBox();
        internal TextBlock ParkedStatusText = new TextBlock();
        private readonly Button XpPluginInstallButton = new Button();
        private readonly Button XpPluginUninstallButton = new Button();
        internal TextBlock XpPluginText = new TextBlock();
        /// <summary>
        /// Both label boxes send Checked and Unchecked to XpLabels_Changed, which gives four
        /// subscriptions to one handler.
        /// </summary>
        internal CheckBox XpLabelsPilotsBox = new CheckBox();
        internal CheckBox XpLabelsAiBox = new CheckBox();
        internal TextBlock Ptt1Text = new TextBlock();
        /// <summary>
        /// Ptt1Set and Ptt2Set share PttSet_Click, and both clear buttons share PttClear_Click.
        /// Each handler therefore has to tell the two slots apart by its sender.
        /// </summary>
        internal Button Ptt1Set = new Button();
        private readonly Button Ptt1ClearButton = new Button();
        internal TextBlock Ptt2Text = new TextBlock();
        internal Button Ptt2Set = new Button();
        private readonly Button Ptt2ClearButton = new Button();
        internal TextBlock PttCaptureText = new TextBlock();
        /// <summary>
        /// PttAnswersBox uses Checked and Unchecked, so setting IsChecked in code fires it.
        /// GroundAgentsBox uses Click, which fires only when the user clicks.
        /// </summary>
        internal CheckBox PttAnswersBox = new CheckBox();
        internal CheckBox GroundAgentsBox = new CheckBox();
        /// <summary>
        /// The microphone and speaker boxes share CallDevice_Changed.
        /// </summary>
        internal ComboBox CallMicBox = new ComboBox();
        internal ComboBox CallSpeakerBox = new ComboBox();
        /// <summary>
        /// ValueChanged fires on every change of value, including each step while dragging and
        /// values set in code.
        /// </summary>
        internal Slider CallVolumeSlider = new Slider();
        internal TextBlock CallVolumeText = new TextBlock();
        internal Button CallTestButton = new Button();
        /// <summary>
        /// SettingsCallButton and CommCall both run CommCall_Click.
        /// </summary>
        private readonly Button SettingsCallButton = new Button();
        internal TextBlock CallStatusText = new TextBlock();
        /// <summary>
        /// The boarding-mode radio buttons share BoardMode_Checked, on Checked only, in the same
        /// way as the simulator buttons.
        /// </summary>
        internal RadioButton BoardRealistic = new RadioButton();
        internal RadioButton BoardFast = new RadioButton();
        internal RadioButton BoardInstant = new RadioButton();
        /// <summary>
        /// GsxSyncBox uses Click, so setting IsChecked in code does not run GsxSync_Changed.
        /// </summary>
        internal CheckBox GsxSyncBox = new CheckBox();
        /// <summary>
        /// PaOn, AmbOn and GateOn share AudioSetting_Changed through Click. PaVolume, AmbVolume,
        /// GateVolume and GateDistance all share AudioVolume_Changed.
        /// </summary>
        internal CheckBox PaOn = new CheckBox();
        internal Slider PaVolume = new Slider();
        internal TextBlock PaVolumeText = new TextBlock();
        internal CheckBox AmbOn = new CheckBox();
        internal Slider AmbVolume = new Slider();
        internal TextBlock AmbVolumeText = new TextBlock();
        internal CheckBox GateOn = new CheckBox();
        internal Slider GateVolume = new Slider();
        internal TextBlock GateVolumeText = new TextBlock();
        /// <summary>
        /// GateDistance goes through the same AudioVolume_Changed handler as the three volume
        /// sliders, so that handler receives a distance value as well as volumes.
        /// </summary>
        internal Slider GateDistance = new Slider();
        internal TextBlock GateDistanceText = new TextBlock();
        internal Button GateSampleButton = new Button();
        internal TextBlock GateSampleText = new TextBlock();
        /// <summary>
        /// CrewOnBox uses Click. The crew slider and voice box each have their own handler, and
        /// both fire on changes made in code.
        /// </summary>
        internal CheckBox CrewOnBox = new CheckBox();
        internal Slider CrewVolumeSlider = new Slider();
        internal TextBlock CrewVolumeText = new TextBlock();
        internal ComboBox CrewVoiceBox = new ComboBox();
        internal Button CrewSampleButton = new Button();
        private readonly Button OpenLogsButton = new Button();
        internal Button SendLogsButton = new Button();
        internal Button WatchIntroButton = new Button();
        internal TextBlock LogsText = new TextBlock();
        internal TextBlock AccountText = new TextBlock();
        private readonly Button CheckUpdatesButton = new Button();
        private readonly Button SignOutButton = new Button();
        internal TextBlock UpdateText = new TextBlock();
        /// <summary>
        /// ChristmasPanel has no handler. ChristmasIntroBox uses Click, so only user clicks reach
        /// ChristmasIntro_Changed.
        /// </summary>
        internal StackPanel ChristmasPanel = new StackPanel();
        internal CheckBox ChristmasIntroBox = new CheckBox();

        // ── Communication
        internal Grid CommView = new Grid();
        /// <summary>
        /// The message and call tiles each have their own Click handler.
        /// </summary>
        internal Button CommMsg = new Button();
        internal TextBlock CommMsgTitle = new TextBlock();
        internal Button CommCall = new Button();
        internal TextBlock CommCallTitle = new TextBlock();
        /// <summary>
        /// CommDnd shares Dnd_Click with DndPill in the header, so both toggle through the same
        /// code.
        /// </summary>
        internal Button CommDnd = new Button();
        internal TextBlock CommDndTitle = new TextBlock();
        /// <summary>
        /// InboxReadButton is the only handler in the inbox area.
        /// </summary>
        internal Button InboxReadButton = new Button();
        internal StackPanel InboxPanel = new StackPanel();

        /// <summary>
        /// Subscribes each handler with +=, which adds a handler rather than replacing one. Calling
        /// this method a second time would make every handler run twice per event. It attaches
        /// handlers only and sets no layout, parents or content.
        /// </summary>
        private void InitializeComponent()
        {
            DndPill.Click += Dnd_Click;
            ChangeAirlineButton.Click += ChangeAirline_Click;
            InviteAcceptButton.Click += InviteAccept_Click;
            InviteDeclineButton.Click += InviteDecline_Click;

            NavFlight.Click += NavFlight_Click;
            NavRoutes.Click += NavRoutes_Click;
            NavEfb.Click += NavEfb_Click;
            NavAtc.Click += NavAtc_Click;
            NavComm.Click += NavComm_Click;
            NavProfile.Click += NavProfile_Click;
            NavSettings.Click += NavSettings_Click;

            MapSplitter.DragCompleted += MapSplitter_DragCompleted;

            LoginPin.KeyDown += LoginPin_KeyDown;
            LoginButton.Click += Login_Click;

            FilterDep.KeyDown += Filter_KeyDown;
            FilterAirline.SelectionChanged += FilterAirline_Changed;
            FilterQ.KeyDown += Filter_KeyDown;
            SearchButton.Click += Search_Click;
            CharterToggle.Click += CharterToggle_Click;
            WetLeaseToggle.Click += WetLeaseToggle_Click;
            CharterAirlineBox.SelectionChanged += CharterAirline_Changed;
            CharterArrBox.KeyDown += CharterArr_KeyDown;
            CharterPlanButton.Click += CharterPlan_Click;
            WetLeaseAirlineBox.SelectionChanged += WetLeaseAirline_Changed;
            WetLeasePlanButton.Click += WetLeasePlan_Click;
            RoutesGrid.SelectionChanged += RoutesGrid_SelectionChanged;

            AircraftBox.SelectionChanged += AircraftBox_Changed;
            CancelAiButton.Click += CancelAi_Click;
            PaxBox.PreviewTextInput += Digits_PreviewTextInput;
            CargoBox.PreviewTextInput += Digits_PreviewTextInput;
            CargoUnitBox.SelectionChanged += CargoUnit_Changed;
            RandomLoadButton.Click += RandomLoad_Click;
            PlanSimBriefButton.Click += PlanSimBrief_Click;
            LoadOfpButton.Click += LoadOfp_Click;
            StartButton.Click += StartFlight_Click;
            VatsimButton.Click += Vatsim_Click;

            PlannerLoadButton.Click += PlannerLoad_Click;
            PlannerBrowserButton.Click += PlannerBrowser_Click;
            PlannerBackButton.Click += PlannerBack_Click;

            NoFlightRoutesButton.Click += NavRoutes_Click;

            CrewIdBox.KeyDown += CrewId_KeyDown;
            CrewInviteButton.Click += CrewInvite_Click;
            CrewSwapButton.Click += CrewSwap_Click;
            CrewRemoveButton.Click += CrewRemove_Click;
            BoardPauseButton.Click += BoardPause_Click;
            BoardNowButton.Click += BoardNow_Click;
            BoardFinishButton.Click += BoardFinish_Click;
            FileButton.Click += FilePirep_Click;
            CancelFlightButton.Click += CancelFlight_Click;
            PaxButton.Click += Passengers_Click;

            LogbookPdfButton.Click += LogbookPdf_Click;
            LogbookCsvButton.Click += LogbookCsv_Click;
            LogbookRefreshButton.Click += LogbookRefresh_Click;
            HistoryRefreshButton.Click += HistoryRefresh_Click;
            HistoryGrid.SelectionChanged += HistoryGrid_SelectionChanged;

            SaveSimBriefButton.Click += SaveSimBrief_Click;
            FindSimBriefIdButton.Click += FindSimBriefId_Click;
            SimAuto.Checked += SimMode_Checked;
            SimFsuipc.Checked += SimMode_Checked;
            SimXplane.Checked += SimMode_Checked;
            SaveXpPortButton.Click += SaveXpPort_Click;
            TrafficOff.Checked += TrafficMode_Checked;
            TrafficHuman.Checked += TrafficMode_Checked;
            TrafficAll.Checked += TrafficMode_Checked;
            ShowParkedBox.Checked += ShowParked_Changed;
            ShowParkedBox.Unchecked += ShowParked_Changed;
            XpPluginInstallButton.Click += XpPluginInstall_Click;
            XpPluginUninstallButton.Click += XpPluginUninstall_Click;
            XpLabelsPilotsBox.Checked += XpLabels_Changed;
            XpLabelsPilotsBox.Unchecked += XpLabels_Changed;
            XpLabelsAiBox.Checked += XpLabels_Changed;
            XpLabelsAiBox.Unchecked += XpLabels_Changed;
            Ptt1Set.Click += PttSet_Click;
            Ptt1ClearButton.Click += PttClear_Click;
            Ptt2Set.Click += PttSet_Click;
            Ptt2ClearButton.Click += PttClear_Click;
            PttAnswersBox.Checked += CallSetting_Changed;
            PttAnswersBox.Unchecked += CallSetting_Changed;
            GroundAgentsBox.Click += GroundAgents_Changed;
            CallMicBox.SelectionChanged += CallDevice_Changed;
            CallSpeakerBox.SelectionChanged += CallDevice_Changed;
            CallVolumeSlider.ValueChanged += CallVolume_Changed;
            CallTestButton.Click += CallTest_Click;
            SettingsCallButton.Click += CommCall_Click;
            BoardRealistic.Checked += BoardMode_Checked;
            BoardFast.Checked += BoardMode_Checked;
            BoardInstant.Checked += BoardMode_Checked;
            GsxSyncBox.Click += GsxSync_Changed;
            PaOn.Click += AudioSetting_Changed;
            PaVolume.ValueChanged += AudioVolume_Changed;
            AmbOn.Click += AudioSetting_Changed;
            AmbVolume.ValueChanged += AudioVolume_Changed;
            GateOn.Click += AudioSetting_Changed;
            GateVolume.ValueChanged += AudioVolume_Changed;
            GateDistance.ValueChanged += AudioVolume_Changed;
            GateSampleButton.Click += GateSample_Click;
            CrewOnBox.Click += CrewSetting_Changed;
            CrewVolumeSlider.ValueChanged += CrewVolume_Changed;
            CrewVoiceBox.SelectionChanged += CrewVoice_Changed;
            CrewSampleButton.Click += CrewSample_Click;
            OpenLogsButton.Click += OpenLogs_Click;
            SendLogsButton.Click += SendLogs_Click;
            WatchIntroButton.Click += WatchIntro_Click;
            CheckUpdatesButton.Click += CheckUpdates_Click;
            SignOutButton.Click += SignOut_Click;
            ChristmasIntroBox.Click += ChristmasIntro_Changed;

            CommMsg.Click += CommMessage_Click;
            CommCall.Click += CommCall_Click;
            CommDnd.Click += Dnd_Click;
            InboxReadButton.Click += InboxRead_Click;
        }
    }
}
