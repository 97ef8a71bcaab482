using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Interop;
using UOAMClient.Models;
using UOAMClient.Services;
using UOAMClient.Windows;
using Path = System.IO.Path;
using WinForms = System.Windows.Forms;

namespace UOAMClient
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // Window message constants
        private const int WM_USER = 0x0400;
        /// <summary>
        /// Private window messages are numbered from WM_USER so they cannot clash with system
        /// messages; whatever posts them to this window must use the same numbers.
        /// </summary>
        private const int WM_SET_PLAYER_POS = WM_USER + 310; // 1334
        private const int WM_ADD_MULTI = WM_USER + 311; // 1335
        private const int WM_REM_MULTI = WM_USER + 312; // 1336

        // SetWindowPos flags
        private const uint SWP_NOMOVE = 0x0002;
        /// <summary>
        /// These flags are combined in ElevatePopupTopmost so that SetWindowPos changes only the
        /// z-order and leaves position, size and activation as they are.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;

        // Win32 Dragging
        private bool _isDragging = false;
        /// <summary>
        /// _isDragging marks any drag in progress and _isMapPanning narrows it to a map pan; a drag
        /// with _isDragging set alone moves the window in minimal mode.
        /// </summary>
        private bool _isMapPanning = false;
        /// <summary>
        /// _panRenderLoopRunning is true while RunMapPanRenderLoopAsync is active.
        /// _panRenderPending records that the center moved since the last render started, so a
        /// burst of mouse moves collapses into one further render.
        /// </summary>
        private bool _panRenderLoopRunning;
        private bool _panRenderPending;
        /// <summary>
        /// Closing takes two steps. The first Close is cancelled while drawings flush; the
        /// completed flag then lets the repeated Close go through. The in-progress flag makes extra
        /// close requests during the flush do nothing.
        /// </summary>
        private bool _drawingCloseSaveInProgress;
        private bool _drawingCloseSaveCompleted;
        /// <summary>
        /// Holds canvas coordinates for panning and tooltips, but window coordinates while the
        /// window is dragged by hand in minimal mode.
        /// </summary>
        private Point _lastMousePosition;
        /// <summary>
        /// Name of the linked player whose position recenters the map on each processed player-list
        /// update; null when no player is followed.
        /// </summary>
        private string? _followPlayerName = null; // For UOAM Player tracking

        // Services
        private readonly ClientDetectionService _clientDetectionService;
        private readonly PositionTrackingService _positionTrackingService;
        private readonly SettingsService _settingsService;
        private readonly UOAMClientService _uoamClient;

        // Map state
        private double _currentZoom = 1.0;
        /// <summary>
        /// The starting center in world coordinates. ConvertToRFormat uses the same point as its
        /// zero-degree origin, and CalibrateMapCoordinates returns to it.
        /// </summary>
        private Point _mapCenter = new Point(1323, 1624); // Default to Britain
        /// <summary>
        /// Map index passed to the drawing service and to cache clearing; it is set to 0 when the
        /// renderer is initialized.
        /// </summary>
        private int _currentMapIndex = 0;
        /// <summary>
        /// True while the map recenters on the local client's position. StopMapAutoCenter clears it
        /// on any manual navigation, and a deep link queued at startup forces it off in
        /// LoadUISettings.
        /// </summary>
        private bool _trackPlayer = true;
        private bool _isMapTilted = true; // Tilted map perspective (default, will be loaded from settings)
        private bool _isMinimalMode = false; // Minimal view mode state
        /// <summary>
        /// Time of the last double-click mode switch, used to ignore a second toggle that comes
        /// within 500 ms.
        /// </summary>
        private DateTime _lastModeToggle = DateTime.MinValue; // Last mode toggle timestamp
        /// <summary>
        /// Set once InitializeMap has finished zooming. Deep links that arrive earlier are queued
        /// instead of applied, and wheel zoom is not saved before this is set.
        /// </summary>
        private bool _mapInitialized;
        private bool _showGrid;

        // Player state
        private MapLoaderService? _mapLoader;
        private MapRenderService? _mapRenderer;
        /// <summary>
        /// Keyed by player name. Each ellipse is also a child of MapCanvas, so removing a marker
        /// has to take it from both places.
        /// </summary>
        private readonly Dictionary<string, Ellipse> _playerMarkers = new Dictionary<string, Ellipse>(); // Track player markers
        private UOClientInfo? _selectedClient;

        // Marker state
        private MarkerService? _markerService;
        private MarkerRenderService? _markerRenderer;
        private bool _showLabels = true; // Default to showing labels
        private string _filterText = string.Empty; // Filter text for markers
        /// <summary>
        /// Cleared after the first RefreshMarkers call that finds any categories, so the automatic
        /// fit to markers happens at most once per window.
        /// </summary>
        private bool _firstMarkerLoad = true; // Flag to auto-center on first load

        // Player Overlay state
        private bool _playerOverlayUpdateScheduled = false;
        private DateTime _lastPlayerOverlayUpdate = DateTime.MinValue;
        private const int OVERLAY_UPDATE_THROTTLE_MS = 250; // Update player overlays at most every 250ms
        // Mouse Coordinates
        private bool _showMouseCoordinates = false; // Default to disabled
        private DrawingService? _drawingService;
        private bool _drawMode;
        /// <summary>
        /// Token source of the latest paint-bucket fill; Escape in draw mode and OnClosed cancel
        /// it.
        /// </summary>
        private CancellationTokenSource? _fillCancellation;
        /// <summary>
        /// Prevents a second fill from starting while one is still being awaited.
        /// </summary>
        private bool _fillInProgress;

        // Player Overlay state

        private PlayerOverlayService? _playerOverlay;

        // Chat state

        private ChatWindow? _chatWindow;

        // Marker Manager state

        private MarkerManagerWindow? _markerManagerWindow;

        // Link handler state

        private LinkHandlerService? _linkHandler;
        /// <summary>
        /// While true, the view stays on the deep link target: tracking and following do not move
        /// the map, and InitializeMap applies the stored coordinates once the map is ready.
        /// </summary>
        private bool _hasPendingDeepLink;
        private int _pendingDeepLinkX;
        private int _pendingDeepLinkY;


        // IPC state for house detection
        private HwndSource? _hwndSource;
        /// <summary>
        /// Latest preview house report waiting for the settle timer. Each newer preview replaces
        /// it; recording or cancelling clears it.
        /// </summary>
        private (int X, int Y, int Graphic)? _pendingPreviewHouse;
        private DispatcherTimer? _previewHouseSettleTimer;
        /// <summary>
        /// Quiet time after the last preview report before that report is recorded; for example,
        /// reports at 0, 100 and 300 ms produce one record at about 700 ms.
        /// </summary>
        private const int HousePreviewSettleMs = 400;

        /// <summary>
        /// Runs once the window has a native handle. This is the earliest point at which a message
        /// hook can be added and the handle passed to the tracking service as its callback window.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            // WndProc sees every message this window receives; messages it does not handle pass on
            // unchanged.
            _hwndSource.AddHook(WndProc);
            Console.WriteLine($"MainWindow: Source initialized, hook added. Handle: {_hwndSource.Handle.ToInt64():X}");

            // Set the callback handle for the position tracking service

            _positionTrackingService.SetCallbackWindowHandle(_hwndSource.Handle);
            // Starts tracking if a client was bound earlier and tracking is not yet running;
            // otherwise this call has no effect.
            EnsureClientTracking();
        }

        /// <summary>
        /// Used by ElevatePopupTopmost to lift a popup's own native window into the topmost band.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        /// <summary>
        /// The special insert-after handle that places a window above all non-topmost windows.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        // Display names for house multi graphics
        private static readonly Dictionary<int, string> _houseMultiNames = new()
        {
            { 100, "Small Stone and Plaster House" }, { 101, "Small Stone and Plaster House" },
            { 102, "Small Fieldstone House" },         { 103, "Small Fieldstone House" },
            { 104, "Small Brick House" },              { 105, "Small Brick House" },
            { 106, "Small Wood House" },               { 107, "Small Wood House" },
            { 108, "Small Wood and Plaster House" },   { 109, "Small Wood and Plaster House" },
            { 110, "Small thatched roof cottage" },    { 111, "Small thatched roof cottage" },
            { 112, "Tent blue" },                      { 113, "tent blue" },
            { 114, "tent green" },                     { 115, "tent green" },
            { 116, "large brick house" },              { 117, "large brick house" },
            { 118, "two story wood and plaster house" },{ 119, "two story wood and plaster house" },
            { 120, "two story stone and plaster house" },{ 121, "two story stone and plaster house" },
            { 122, "large tower" },                    { 123, "large tower" },
            { 124, "stone keep" },                      { 125, "stone keep" },
            { 126, "fortress" },                        { 127, "fortress" },
            { 128, "fortress" },                        { 129, "stone keep" },
            { 130, "sandstone keep" },
            { 135, "large patio house" },               { 136, "large patio house" },
            { 138, "small stone shop" },
            { 140, "large patio house" },               { 141, "large patio house" },
            { 142, "two story villa" },
            { 144, "small glass house" },
            { 148, "large marble house" },
            { 150, "large marble patio house" },
            { 152, "small tower" },
            { 154, "log cabin" },
            { 156, "sandstone patio house" },
            { 158, "two story villa" },
            { 160, "small stone workshop" },
            { 162, "small marble workshop" },
            { 176, "sandstone house with patio" },
            { 275, "small house with patio" }
        };

        /// <summary>
        /// Acts on WM_ADD_MULTI only. It returns zero and never sets handled, so WPF keeps
        /// processing every message normally. House reports are split into previews, which are
        /// debounced, and confirmed reports, which are recorded at once.
        /// </summary>
        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == WM_ADD_MULTI)
            {
                // wParam = X | (Y << 16)
                var wVal = (uint)wParam.ToInt64();
                // The low 16 bits carry X and the next 16 bits carry Y; for example, X 1500 and Y
                // 1600 arrive as 1500 + 1600 × 65536 = 104,859,100.
                int x = (int)(wVal & 0xFFFF);
                int y = (int)((wVal >> 16) & 0xFFFF);

                // lParam carries both the multi graphic and a preview flag, which the helper
                // unpacks together.
                var (graphic, isPreview) = MultiDetectionHelper.ParseMultiMessage(lParam);

                // Normalize equivalent graphics to the primary multi graphic
                graphic = MultiDetectionHelper.NormalizeGraphic(graphic);
                // Multis that are not houses are dropped here; OnHouseDetected repeats the same
                // check on the UI thread.
                if (!MultiDetectionHelper.IsHouseGraphic(graphic))
                {
                    return IntPtr.Zero;
                }

                if (isPreview)
                {
                    SchedulePreviewHouseDetection(x, y, graphic);
                }
                else
                {
                    // A confirmed report drops any preview still waiting to settle, then the house
                    // is recorded immediately.
                    CancelPendingPreviewHouseDetection();
                    OnHouseDetected(x, y, graphic);
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Debounces preview reports. Each call replaces the pending house and restarts the timer,
        /// so only the last report in a burst reaches the tick.
        /// </summary>
        private void SchedulePreviewHouseDetection(int x, int y, int graphic)
        {
            _pendingPreviewHouse = (x, y, graphic);

            // The timer is created on first use and reused after that.
            _previewHouseSettleTimer ??= new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(HousePreviewSettleMs)
            };

            // Removing the handler before adding it keeps exactly one Tick subscription, however
            // many times this method runs.
            _previewHouseSettleTimer.Tick -= PreviewHouseSettleTimer_Tick;
            _previewHouseSettleTimer.Tick += PreviewHouseSettleTimer_Tick;
            // Stop followed by Start restarts the interval from now, which pushes the tick back
            // with every new preview.
            _previewHouseSettleTimer.Stop();
            _previewHouseSettleTimer.Start();
        }

        /// <summary>
        /// Fires once per settle period. The timer is stopped first so it does not repeat, then the
        /// pending house is taken and cleared before it is recorded.
        /// </summary>
        private void PreviewHouseSettleTimer_Tick(object? sender, EventArgs e)
        {
            _previewHouseSettleTimer?.Stop();

            if (_pendingPreviewHouse.HasValue)
            {
                var pending = _pendingPreviewHouse.Value;
                _pendingPreviewHouse = null;
                OnHouseDetected(pending.X, pending.Y, pending.Graphic);
            }
        }

        /// <summary>
        /// Used when a confirmed report arrives; the timer object is kept for reuse.
        /// </summary>
        private void CancelPendingPreviewHouseDetection()
        {
            _pendingPreviewHouse = null;

            if (_previewHouseSettleTimer != null)
            {
                _previewHouseSettleTimer.Stop();
            }
        }

        /// <summary>
        /// Appends an auto-recorded house marker to the configured CSV category. The setting is
        /// checked on the calling thread, but the marker work is posted to the dispatcher because
        /// it uses the marker service that the UI also uses.
        /// </summary>
        private void OnHouseDetected(int x, int y, int graphic)
        {
            if (!_settingsService.Settings.AutoRecordHouses)
                return;

            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var filename = _settingsService.Settings.HouseRecordFilename;
                    // An empty setting falls back to Houses.csv and a missing extension is added,
                    // so "Houses" and "Houses.csv" name the same category.
                    if (string.IsNullOrEmpty(filename))
                        filename = "Houses.csv";

                    if (!filename.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                        filename += ".csv";

                    // The file name doubles as the category name. Without a marker service the
                    // category is null and nothing is recorded.
                    var category = _markerService?.GetOrCreateCategory(filename);
                    graphic = MultiDetectionHelper.NormalizeGraphic(graphic);
                    if (!MultiDetectionHelper.IsHouseGraphic(graphic))
                        return;

                    // Skip if a marker already exists at this exact position
                    if (category != null)
                    {
                        // Duplicates are detected by exact X and Y only, so a different house type
                        // reported at the same spot is also skipped.
                        var existing = category.Markers.FirstOrDefault(m => m.X == x && m.Y == y);
                        if (existing != null)
                            return;
                    }

                    // Graphics missing from the name table get a generic name; for example,
                    // graphic 999 becomes "House (999)".
                    var name = _houseMultiNames.TryGetValue(graphic, out var houseName)
                        ? houseName
                        : $"House ({graphic})";

                    // The marker type is derived from the display name, not from the graphic
                    // number.
                    var type = MultiDetectionHelper.ClassifyHouseType(name);

                    // New house markers are white, have no custom icon, appear from zoom 0.5
                    // upward, and tilt and scale with the map.
                    var newMarker = new MapMarker
                    {
                        Name = name,
                        X = x,
                        Y = y,
                        Type = type,
                        Color = "#FFFFFF",
                        IconFile = "",
                        MinimumZoom = 0.5,
                        IconTiltsAndScales = true,
                        MultiGraphic = null
                    };

                    if (_markerService != null && category != null)
                    {
                        category.Markers.Add(newMarker);
                        // The whole category is saved after each single addition.
                        _markerService.SaveCategory(filename);
                        Console.WriteLine($"✓ AUTO-RECORDED {type.ToUpperInvariant()}: {x},{y} (Graphic: 0x{graphic:X4}) to {filename}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error auto-recording house: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Subscribes the window to server and tracking-service events. The constructor calls it
        /// once, so each handler is attached a single time. The hook and unhook events are wired
        /// inside the same null check on the server client.
        /// </summary>
        private void InitializeUOAMEvents()
        {
            if (_uoamClient != null)
            {
                _uoamClient.ConnectionStateChanged += OnUOAMConnectionStateChanged;
                _uoamClient.PlayersListChanged += OnUOAMPlayersListChanged;
                _uoamClient.SystemMessageReceived += OnUOAMSystemMessage;
                _uoamClient.ChatMessageReceived += OnUOAMChatMessage;
                _uoamClient.ErrorOccurred += OnUOAMErrorOccurred;

                _positionTrackingService.ClientHooked += OnClientHooked;
                _positionTrackingService.ClientUnhooked += OnClientUnhooked;
            }
        }

        private void OnUOAMChatMessage(object? sender, string from, string message, ushort hue)
        {
        }

        /// <summary>
        /// Moved to the UI thread because binding a client updates the window title and saves
        /// settings.
        /// </summary>
        private void OnClientHooked(object? sender, UOClientInfo client) {
            Dispatcher.BeginInvoke(() => {
                BindSelectedClient(client);
            });
        }

        /// <summary>
        /// Clears the bound client and shows the disconnected status; the tracking service itself
        /// is not touched here.
        /// </summary>
        private void OnClientUnhooked(object? sender, EventArgs e) {
            Dispatcher.BeginInvoke(() =>
            {
                _selectedClient = null;
                UpdateWindowTitle();
                ClientStatusDot.Fill = System.Windows.Media.Brushes.Red;
                ClientStatusText.Text = "Client: Disconnected";
            });
        }

        /// <summary>
        /// Maps the connection state to the status dot: green once authenticated, yellow while
        /// connecting or authenticating, red for any other state.
        /// </summary>
        private void OnUOAMConnectionStateChanged(object? sender, UOAMConnectionState state)
        {
            Dispatcher.BeginInvoke(() =>
            {
                UpdateWindowTitle();
                Console.WriteLine($"UOAM connection state: {state}");

                if (state == UOAMConnectionState.Authenticated)
                {
                    StatusDot.Fill = System.Windows.Media.Brushes.LimeGreen;
                    StatusText.Text = "UOAM: Linked";
                    // The server places a new player at 0,0 and only changes are reported, so the
                    // position already known is sent at once.
                    if (_positionTrackingService.GetCurrentPosition() is { } position)
                        _uoamClient?.ReportPosition(position.x, position.y);
                }
                else if (state == UOAMConnectionState.Authenticating || state == UOAMConnectionState.Connecting)
                {
                    StatusDot.Fill = System.Windows.Media.Brushes.Yellow;
                    StatusText.Text = "UOAM: Connecting...";
                }
                else
                {
                    StatusDot.Fill = System.Windows.Media.Brushes.Red;
                    StatusText.Text = "UOAM: Offline";
                }
            });
        }

        private void OnUOAMPlayersListChanged(object? sender, EventArgs e)
        {
            // Throttle updates to prevent overwhelming the UI
            SchedulePlayerOverlayUpdate();
        }

        /// <summary>
        /// The first caller posts one job at Background priority; later callers return while that
        /// job is outstanding, so a flood of list changes leads to at most one queued update.
        /// </summary>
        private void SchedulePlayerOverlayUpdate()
        {
            if (_playerOverlayUpdateScheduled)
                return;

            _playerOverlayUpdateScheduled = true;

            // Use BeginInvoke for lower priority, non-blocking updates
            Dispatcher.BeginInvoke(() =>
            {
                ProcessPlayerOverlayUpdate();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Runs the overlay update at most once per OVERLAY_UPDATE_THROTTLE_MS. If it runs too
        /// early, it posts itself again at Background priority and leaves the scheduled flag set,
        /// so the update is delayed rather than lost; for example, a change 100 ms after the last
        /// update is applied about 150 ms later.
        /// </summary>
        private void ProcessPlayerOverlayUpdate()
        {
            // Throttle frequency
            if ((DateTime.Now - _lastPlayerOverlayUpdate).TotalMilliseconds < OVERLAY_UPDATE_THROTTLE_MS)
            {
                // Reschedule if too soon
                Dispatcher.BeginInvoke(() =>
                {
                    ProcessPlayerOverlayUpdate();
                }, System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            // The flag is cleared before the update runs, so list changes that happen during the
            // update schedule a fresh pass.
            _playerOverlayUpdateScheduled = false;
            _lastPlayerOverlayUpdate = DateTime.Now;

            // Update player overlay display
            if (_playerOverlay != null && _uoamClient != null && _mapRenderer != null)
            {
                try
                {
                    // Players are projected against the renderer's center so their markers match
                    // the bitmap currently on screen.
                    _playerOverlay.UpdatePlayers(_uoamClient.Players, _mapRenderer.CurrentCenter, _currentZoom, _isMapTilted, MapCanvas.ActualWidth, MapCanvas.ActualHeight);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error updating player overlay: {ex.Message}");
                }
            }

            // Following runs on every processed update, even when the overlay does not exist yet.
            UpdateFollowedPlayerPosition();
        }

        /// <summary>
        /// Recenters on the followed player and ends following once that player is no longer in the
        /// list. Nothing moves while a deep link is pending.
        /// </summary>
        private void UpdateFollowedPlayerPosition()
        {
            if (string.IsNullOrEmpty(_followPlayerName) || _uoamClient == null || _hasPendingDeepLink)
                return;

            if (_uoamClient.Players.TryGetValue(_followPlayerName, out var player))
            {
                CenterMapOnPosition(player.X, player.Y);
            }
            else
            {
                StopFollowingPlayer();
            }
        }

        /// <summary>
        /// Goes through the same throttle as player-list changes.
        /// </summary>
        private void ThrottledUpdatePlayerOverlay()
        {
            // Trigger the throttled update instead of calling directly
            SchedulePlayerOverlayUpdate();
        }

        private void OnUOAMSystemMessage(object? sender, string message)
        {
            Dispatcher.BeginInvoke(() =>
            {
                Console.WriteLine("UOAM System: " + message);
            });
        }

        /// <summary>
        /// Each error opens a modal message box on the UI thread.
        /// </summary>
        private void OnUOAMErrorOccurred(object? sender, Exception ex)
        {
            Dispatcher.BeginInvoke(() =>
            {
                Console.WriteLine("UOAM Error: " + ex.Message);
                System.Windows.MessageBox.Show("UOAM Link Error: " + ex.Message, "UOAM Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            });
        }


        /// <summary>
        /// Builds the services in dependency order: settings first, since nearly everything reads
        /// them; then client detection and tracking, the link handler, markers, UI settings and
        /// drawing; and last the asynchronous map load. A deep link given at startup is queued
        /// before LoadUISettings so that tracking starts disabled.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Initialize settings service with error handling
            try
            {
                // If loading fails, the catch shows a warning and falls back to a settings service
                // built with null.
                _settingsService = new SettingsService(App.CustomSettingsPath);
            }
            catch (Exception ex)
            {
                // If settings fail to load, use default settings
                System.Windows.MessageBox.Show($"Error loading settings: {ex.Message}\nUsing defaults.", "Settings Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                _settingsService = new SettingsService(null);
            }



            // Force menus to use left-aligned drop alignment
            try
            {
                // Sets WPF's private menu drop-alignment flag to false so drop-down menus open
                // left-aligned. If the field is missing or cannot be set, menus keep the system
                // alignment.
                var menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", 
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (menuDropAlignmentField != null)
                {
                    menuDropAlignmentField.SetValue(null, false);
                }
            }
            catch { }

            // Set application icon
            try
            {
                // A missing icon resource is only logged; the window keeps its default icon.
                Icon = new BitmapImage(new Uri("pack://application:,,,/UORUOAM.ico"));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load application icon: {ex.Message}");
            }

            _clientDetectionService = new ClientDetectionService();
            // The tracking service finds clients through the detection service passed in here.
            _positionTrackingService = new PositionTrackingService(_clientDetectionService);
            _uoamClient = new UOAMClientService();

            // Initialize link handler service
            _linkHandler = new LinkHandlerService();
            // The handler is subscribed before the IPC server starts, so a link that arrives at
            // once is not missed.
            _linkHandler.DeepLinkReceived += OnDeepLinkReceived;
            _linkHandler.StartIpcServer();

            // A link handed in at startup is queued rather than applied, because the map has not
            // loaded yet.
            if (!string.IsNullOrEmpty(App.InitialDeepLinkUri) && TryParseDeepLinkCoordinates(App.InitialDeepLinkUri, out var initX, out var initY))
            {
                QueueDeepLinkNavigation(initX, initY);
                DebugLogger.Log("LINK", $"Queued startup deep link: {initX}, {initY}");
            }

            // Add prompt for setting handler in background/first time
            this.Loaded += MainWindow_Loaded_UriPrompt;

            var markerDataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            // Created before LoadUISettings, which applies the saved disabled and hidden-label
            // categories to it.
            _markerService = new MarkerService(markerDataDir);
            _markerService.CategoryUpdated += OnMarkerCategoryUpdated;
            // Legacy house icon tuning moves into the Old set before the active set is first read.
            HouseIconSetService.MigrateLegacySettingsIfNeeded();
            // Subscribed before tracking can start, so the first reported position is not missed.
            _positionTrackingService.PositionUpdated += OnPositionUpdated;

            // Setup UOAM events
            InitializeUOAMEvents();

            // Load UI settings
            LoadUISettings();
            // Runs after LoadUISettings and restores the drawing tool, brush size and color from
            // the same settings object.
            InitializeDrawingSystem();

            // Restore window position and size
            RestoreWindowState();

            // Handle window closing to save settings
            Closing += MainWindow_Closing;

            // Initialize map rendering after window is loaded
            this.Loaded += MainWindow_Loaded;

            // Initialize map (async - will load UO data)
            InitializeMap();

            // Fills in the coordinate and zoom text before the map is ready, using the default
            // center or the deep link center.
            UpdateCoordinateDisplays();
            // May bind a client and start tracking before the map has loaded. Until the renderer
            // exists, CenterMapOnPosition only moves the center and repositions overlays without
            // rendering.
            TryAutoSelectClient();
        }

        /// <summary>
        /// Loads hues off the UI thread, then runs the update check before auto-connecting, so an
        /// accepted update shuts the app down before any server connection is made.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await Task.Run(() => {
                try { HuesLoader.Instance.Load(); } 
                catch (Exception ex) { Console.WriteLine($"Error loading hues on startup: {ex.Message}"); }
            });

            // Check for updates on startup
            if (_settingsService.Settings.CheckForUpdatesOnStartup)
            {
                await CheckForUpdatesAsync();
            }

            // Auto-connect to UOAM server on startup if setting is enabled
            if (_settingsService.Settings.UOAMAutoConnect && _uoamClient != null)
            {
                await TryAutoConnectAsync();
            }
        }

        /// <summary>
        /// Reconnects with the last saved host, port, password, name and color. Nothing happens
        /// when no host was saved, and any failure is only logged.
        /// </summary>
        private async Task TryAutoConnectAsync()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_settingsService.Settings.UOAMLastHost))
                    return;

                var settings = new UOAMServerSettings
                {
                    Host = _settingsService.Settings.UOAMLastHost,
                    Port = _settingsService.Settings.UOAMLastPort,
                    Password = _settingsService.Settings.UOAMLastPassword,
                    PlayerName = _settingsService.Settings.UOAMLastPlayerName,
                    PlayerColor = _settingsService.Settings.UOAMLastPlayerColor
                };

                Console.WriteLine($"Auto-connecting to UOAM server: {settings.Host}:{settings.Port}");

                if (await _uoamClient.ConnectAsync(settings))
                {
                    Console.WriteLine("Auto-connect successful");
                }
                else
                {
                    Console.WriteLine("Auto-connect failed");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Auto-connect error: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks for a newer version and asks the user. Accepting a staged update applies it and
        /// shuts the app down; declining saves the version so later startups skip it; any other
        /// outcome changes nothing.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                var updateService = new UpdateService(
                    _settingsService.Settings.UpdateInfoUrl,
                    _settingsService.Settings.UpdateDownloadUrl);

                if (await updateService.CheckForUpdatesAsync())
                {
                    // Check if user chose to skip this version
                    if (updateService.LatestVersion == _settingsService.Settings.SkippedVersion)
                    {
                        Console.WriteLine($"Skipping update to {updateService.LatestVersion} (user chose to skip)");
                        return;
                    }

                    var promptWindow = new UpdatePromptWindow(updateService);
                    ConfigureOwnedWindow(promptWindow);

                    bool? userAccepted = promptWindow.ShowDialog();

                    if (userAccepted == true && promptWindow.UpdateApplied)
                    {
                        // Update staged - clean up and shut down
                        UpdateService.ApplyPendingUpdate();
                        System.Windows.Application.Current.Shutdown();
                    }
                    else if (userAccepted == false && !promptWindow.UpdateApplied)
                    {
                        // Persist the skipped version
                        _settingsService.Settings.SkippedVersion = updateService.LatestVersion ?? "";
                        _settingsService.SaveSettings();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking for updates: {ex.Message}");
            }
        }

        /// <summary>
        /// Closes in two passes. The first pass cancels the close, awaits the drawing flush and
        /// then posts a new Close. The second pass finds the flush completed, then saves window and
        /// UI settings, stops tracking and disconnects. A failed flush still counts as completed,
        /// so the window can close.
        /// </summary>
        private async void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Save drawings first (before anything else)
            if (!_drawingCloseSaveCompleted && _drawingService != null)
            {
                // Cancel has to be set before the await, because the handler returns to WPF at its
                // first await.
                e.Cancel = true;

                // Further close requests during the flush stay cancelled and are otherwise
                // ignored.
                if (_drawingCloseSaveInProgress)
                    return;

                _drawingCloseSaveInProgress = true;

                try
                {
                    await _drawingService.FlushAsync();
                }
                catch
                {
                }
                finally
                {
                    _drawingCloseSaveCompleted = true;
                    _drawingCloseSaveInProgress = false;
                    // Re-enters this handler through a fresh Close on the dispatcher; this time
                    // the completed flag sends it down the normal save path.
                    Dispatcher.BeginInvoke(Close);
                }

                return;
            }

            // Save window position and size
            SaveWindowState();
            
            // Save UI settings
            SaveUISettings();
            
            // Stop tracking
            _positionTrackingService?.StopTracking();

            // Disconnect chat
            _uoamClient?.Disconnect();
            
            // Clean up pending update if any
            UpdateService.ApplyPendingUpdate();
        }

        /// <summary>
        /// Restore window position and size from saved settings
        /// </summary>
        private void RestoreWindowState()
        {
            // Saved bounds are applied only when their rectangle overlaps some screen's working
            // area, so a window saved on a monitor that is no longer attached opens at the default
            // position. A NaN left or top means nothing was saved.
            try
            {
                var settings = _settingsService.Settings;
                
                // Check if window position is valid (not NaN)
                if (!double.IsNaN(settings.WindowLeft) && !double.IsNaN(settings.WindowTop))
                {
                    // Validate that the position is on-screen
                    var windowRect = new System.Windows.Rect(settings.WindowLeft, settings.WindowTop, 
                        settings.WindowWidth, settings.WindowHeight);
                    
                    bool isVisible = false;
                    // Working areas come from WinForms and are compared directly with the saved
                    // values.
                    foreach (var screen in WinForms.Screen.AllScreens)
                    {
                        var screenRect = new System.Windows.Rect(
                            screen.WorkingArea.Left, screen.WorkingArea.Top,
                            screen.WorkingArea.Width, screen.WorkingArea.Height);
                        
                        if (screenRect.IntersectsWith(windowRect))
                        {
                            isVisible = true;
                            break;
                        }
                    }
                    
                    if (isVisible)
                    {
                        Left = settings.WindowLeft;
                        Top = settings.WindowTop;
                        Width = settings.WindowWidth;
                        Height = settings.WindowHeight;
                        
                        // Maximizing after the normal bounds are set makes those bounds the
                        // restore size.
                        if (settings.IsMaximized)
                        {
                            WindowState = WindowState.Maximized;
                        }
                        
                        Console.WriteLine($"Restored window state: {Left}, {Top}, {Width}x{Height}, Maximized: {settings.IsMaximized}");
                    }
                    else
                    {
                        Console.WriteLine("Saved window position is off-screen, using defaults");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error restoring window state: {ex.Message}");
            }
        }

        /// <summary>
        /// Save current window position and size to settings
        /// </summary>
        private void SaveWindowState()
        {
            // When maximized, RestoreBounds is stored, so the next start gets the normal size and
            // position back while IsMaximized restores the maximized state.
            try
            {
                var settings = _settingsService.Settings;
                
                // Save maximized state
                settings.IsMaximized = WindowState == WindowState.Maximized;
                
                // Only save position/size if not maximized (to preserve pre-maximized size)
                if (WindowState == WindowState.Maximized)
                {
                    // Save the restore bounds when maximized
                    settings.WindowLeft = RestoreBounds.Left;
                    settings.WindowTop = RestoreBounds.Top;
                    settings.WindowWidth = RestoreBounds.Width;
                    settings.WindowHeight = RestoreBounds.Height;
                }
                else
                {
                    settings.WindowLeft = Left;
                    settings.WindowTop = Top;
                    settings.WindowWidth = Width;
                    settings.WindowHeight = Height;
                }
                
                Console.WriteLine($"Saved window state: {settings.WindowLeft}, {settings.WindowTop}, {settings.WindowWidth}x{settings.WindowHeight}, Maximized: {settings.IsMaximized}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving window state: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies saved UI state into fields and menu check marks. It runs in the constructor
        /// before the map exists, so the linked-player overlay is still null here and gets its name
        /// scale later, when it is created.
        /// </summary>
        private void LoadUISettings()
        {
            try
            {
                var settings = _settingsService.Settings;

                // Load remembered values from settings
                _isMapTilted = settings.IsMapTilted;
                TiltMapMenuItem.IsChecked = _isMapTilted;

                _showLabels = settings.ShowLabels;
                ShowLabelsMenuItem.IsChecked = _showLabels;
                HideLabelsMenuItem.IsChecked = !_showLabels;

                TopMostMenuItem.IsChecked = settings.TopMost;
                this.Topmost = settings.TopMost;

                ShowIconsMenuItem.IsChecked = settings.ShowIcons;
                ShowLinkedPlayersMenuItem.IsChecked = settings.ShowLinkedPlayers;
                var linkedNameScale = settings.LinkedPlayerNameScale;
                // A scale out of range resets to 1.0; for example, a saved 3.0 is shown as 100%.
                if (linkedNameScale < 0.75 || linkedNameScale > 2.0)
                    linkedNameScale = 1.0;
                // Setting the slider raises ValueChanged, which returns early while the overlay is
                // null.
                LinkedPlayerNameSizeSlider.Value = linkedNameScale;
                UpdateLinkedPlayerNameSizeLabel(linkedNameScale);
                if (_playerOverlay != null)
                    _playerOverlay.NameScale = linkedNameScale;

                // A queued startup deep link overrides the saved tracking choice, so the view
                // stays on the link target.
                _trackPlayer = !_hasPendingDeepLink && settings.TrackPlayer;

                _showMouseCoordinates = settings.ShowMouseCoordinates;
                ShowCursorCoordsMenuItem.IsChecked = _showMouseCoordinates;

                // Load disabled categories
                if (_markerService != null && settings.DisabledCategories != null)
                {
                    foreach (var categoryName in settings.DisabledCategories)
                    {
                        _markerService.SetCategoryEnabled(categoryName, false);
                    }
                }

                // Load hidden label categories
                if (_markerService != null && settings.CategoriesHideLabels != null)
                {
                    foreach (var categoryName in settings.CategoriesHideLabels)
                    {
                        _markerService.SetCategoryHideLabels(categoryName, true);
                    }
                }

                // Load grid setting
                _showGrid = settings.ShowGrid;
                ShowGridMenuItem.IsChecked = _showGrid;

                // Load Show My Name setting
                ShowMyNameMenuItem.IsChecked = _settingsService.Settings.ShowMyName;

                // Load zoom level
                _currentZoom = settings.DefaultZoom > 0 ? settings.DefaultZoom : 1.0;
                DebugLogger.LogZoom("LoadUISettings", _currentZoom);
                UpdateDefaultZoomMenuLabel();



                Console.WriteLine("UI settings loaded successfully");

                // Restore saved player color
                var savedColor = settings.UOAMLastPlayerColor;
                // The saved color is a hex hue with or without a leading '#'; both "#0021" and
                // "0021" give hue 0x0021. Text that does not parse leaves the global hue
                // unchanged.
                if (!string.IsNullOrEmpty(savedColor))
                {
                    var hex = savedColor;
                    if (hex.StartsWith("#")) hex = hex.Substring(1);
                    if (ushort.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out ushort savedHue))
                    {
                        ColorPickerWindow.GlobalSelectedHue = savedHue;
                        Console.WriteLine($"Restored saved player hue: {savedHue:X4}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading UI settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Pulls the current UI state into the settings object and writes everything to disk in one
        /// save. Many menu handlers call it after each change.
        /// </summary>
        private void SaveUISettings()
        {
            try
            {
                var settings = _settingsService.Settings;

                // Update settings from current UI state
                settings.IsMapTilted = _isMapTilted;
                settings.ShowLabels = _showLabels;
                settings.TopMost = TopMostMenuItem.IsChecked;
                settings.ShowIcons = ShowIconsMenuItem.IsChecked;
                settings.ShowLinkedPlayers = ShowLinkedPlayersMenuItem.IsChecked;
                settings.LinkedPlayerNameScale = LinkedPlayerNameSizeSlider.Value;
                settings.TrackPlayer = _trackPlayer;

                settings.ShowGrid = ShowGridMenuItem.IsChecked; // Save grid setting
                settings.ShowMyName = ShowMyNameMenuItem.IsChecked;
                // A collapsed drawing column has width 0, so the last open width is kept instead
                // of being overwritten.
                settings.DrawingPanelWidth = DrawingPanelColumn.Width.Value > 0 ? DrawingPanelColumn.Width.Value : settings.DrawingPanelWidth;

                if (DrawingPanel != null)
                {
                    settings.LastDrawingTool = DrawingPanel.SelectedTool.ToString();
                    settings.DrawingBrushSize = DrawingPanel.BrushSize;
                    settings.DrawingColor = DrawingPanel.SelectedColor.ToString();
                }

                // Save disabled categories
                if (_markerService != null)
                {
                    // The disabled and hidden-label lists are rebuilt from the categories' current
                    // flags on every save.
                    var allCategories = _markerService.GetCategories();
                    var disabledCategories = allCategories.Where(c => !c.IsEnabled).Select(c => c.Name).ToList();
                    settings.DisabledCategories = disabledCategories;

                    // Save hidden label categories
                    var hideLabelsCategories = allCategories.Where(c => c.HideLabels).Select(c => c.Name).ToList();
                    settings.CategoriesHideLabels = hideLabelsCategories;
                }

                // Save current zoom level
                settings.LastZoomLevel = _currentZoom;
                DebugLogger.LogZoom("SaveUISettings", _currentZoom);

                // Save all settings to file
                _settingsService.SaveSettings();

                Console.WriteLine("UI settings saved successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving UI settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Makes a client current and stores its window title, both as the tracking service's
        /// preferred match and for auto-selection at the next start; settings are saved
        /// immediately.
        /// </summary>
        private void BindSelectedClient(UOClientInfo client)
        {
            _selectedClient = client;
            _positionTrackingService.PreferredClientMatch = client.WindowTitle;
            _settingsService.Settings.LastSelectedClient = client.WindowTitle;
            _settingsService.SaveSettings();
            UpdateWindowTitle();
        }

        /// <summary>
        /// A client connection is needed either to track the player or to receive house reports for
        /// auto-recording.
        /// </summary>
        private bool ShouldAutoConnectClient()
        {
            return _trackPlayer || _settingsService.Settings.AutoRecordHouses;
        }

        /// <summary>
        /// Starts tracking only when a client is bound, tracking is not already running and some
        /// feature needs it. Otherwise it does nothing, so repeated calls have no further effect.
        /// </summary>
        private void EnsureClientTracking()
        {
            if (_selectedClient == null || _positionTrackingService.IsTracking || !ShouldAutoConnectClient())
                return;

            _positionTrackingService.SetClient(_selectedClient);
            _positionTrackingService.StartTracking();
        }

        /// <summary>
        /// Picks the detected client that best matches the last saved window title and binds it.
        /// Tracking is not started while a deep link is waiting; InitializeMap calls
        /// EnsureClientTracking after the link is applied.
        /// </summary>
        private void TryAutoSelectClient()
        {
            try
            {
                _positionTrackingService.PreferredClientMatch = _settingsService.Settings.LastSelectedClient;
                var match = PositionTrackingService.PickBestClient(
                    _clientDetectionService.DetectUOClients(),
                    _settingsService.Settings.LastSelectedClient);

                if (match == null)
                {
                    Console.WriteLine("No UO clients detected");
                    return;
                }

                BindSelectedClient(match);
                Console.WriteLine($"Auto-selected client: {match.Name}");

                if (!_hasPendingDeepLink)
                    EnsureClientTracking();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error auto-selecting client: {ex.Message}");
            }
        }

        private void UpdateTrackPlayerMenuItems()
        {
            if (TrackPlayerMenuItem != null)
                TrackPlayerMenuItem.IsChecked = _trackPlayer;
        }

        /// <summary>
        /// Depth-first search of nested menu items by header text; returns the first match or null.
        /// </summary>
        private MenuItem? FindMenuItemByName(ItemsControl parent, string header)
        {
            foreach (var item in parent.Items)
            {
                if (item is MenuItem menuItem)
                {
                    if (menuItem.Header?.ToString() == header)
                        return menuItem;

                    var found = FindMenuItemByName(menuItem, header);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        private void UpdateWindowTitle()
        {
            if (_selectedClient != null)
                Title = $"UOAM - {_selectedClient.Name}";
            else
                Title = "UOAM - No Client Selected";
        }

        /// <summary>
        /// Handles each position from the tracking service. The UI work is posted to the
        /// dispatcher, so it happens in order but after this method returns. The position 0,0 is
        /// treated as a disconnect signal and is neither shown nor sent to the server.
        /// </summary>
        private void OnPositionUpdated(object? sender, (int x, int y) position)
        {
            // Position of 0,0 means client disconnected
            if (position.x == 0 && position.y == 0)
            {
                // Update status to disconnected
                Dispatcher.BeginInvoke(() =>
                {
                    ClientStatusDot.Fill = System.Windows.Media.Brushes.Red;
                    ClientStatusText.Text = "Client: Disconnected";
                });
                return; // Don't track position when disconnected
            }

            // Update status to connected
            Dispatcher.BeginInvoke(() =>
            {
                ClientStatusDot.Fill = System.Windows.Media.Brushes.LimeGreen;
                ClientStatusText.Text = "Client: Connected";
            });

            // Update map position and cursor icon
            Dispatcher.BeginInvoke(() =>
            {
                // Calculate screen position using current zoom/tilt
                var worldPosition = new Point(position.x, position.y);
                // Where the player would appear under the current view; it is replaced by the
                // canvas center when the map is about to recenter on the player.
                var screenPos = CoordinateConverter.WorldToScreen(worldPosition, _mapCenter, _currentZoom, 
                    _isMapTilted, MapCanvas.ActualWidth, MapCanvas.ActualHeight);

                // Move map to player position if tracking is enabled
                if (_trackPlayer && !_hasPendingDeepLink)
                {
                    // Center map on player position
                    CenterMapOnPosition(position.x, position.y);
                    // Position the cursor icon at the center (where the player is)
                    MapCursor.Visibility = Visibility.Visible;
                    screenPos = new Point(MapCanvas.ActualWidth / 2, MapCanvas.ActualHeight / 2);
                }

                // Check if connected to the UOAM server
                bool isUOAMConnected = _uoamClient != null && _uoamClient.IsConnected;
                
                // Show player name label if enabled AND not connected to the UOAM server
                if (ShowMyNameMenuItem.IsChecked && _trackPlayer && !isUOAMConnected)
                {
                    // The name shown is the client's character name, then the UOAM player name,
                    // then "Player".
                    string displayName = "Player";
                    if (_selectedClient != null && !string.IsNullOrEmpty(_selectedClient.CharacterName))
                    {
                        displayName = _selectedClient.CharacterName;
                    }
                    else if (_uoamClient != null && !string.IsNullOrEmpty(_uoamClient.Settings.PlayerName))
                    {
                        displayName = _uoamClient.Settings.PlayerName;
                    }

                    PlayerNameText.Text = displayName;
                    PlayerNameLabel.Visibility = Visibility.Visible;
                    Canvas.SetLeft(PlayerNameLabel, screenPos.X - (PlayerNameLabel.ActualWidth / 2));
                    // The label is centered horizontally on the player's screen position and
                    // placed 25 pixels above the top of the cursor icon.
                    Canvas.SetTop(PlayerNameLabel, screenPos.Y - (MapCursor.Height / 2) - 25);
                }
                else
                {
                    PlayerNameLabel.Visibility = Visibility.Collapsed;
                }

                // Send position to UOAM if connected
                if (_uoamClient != null && _uoamClient.IsConnected)
                {
                    // Every non-disconnect position is sent while connected; no check for changes
                    // is made here.
                    _uoamClient.ReportPosition(position.x, position.y);
                }
            });
        }

        /// <summary>
        /// The startup sequence after construction: load the renderer, apply the default zoom, mark
        /// the map as ready, center on a queued deep link or on the current center, and finally
        /// start client tracking. Awaiting SetZoomAsync makes the centering render at the new zoom.
        /// </summary>
        private async void InitializeMap()
        {
            await InitializeMapRenderingAsync();
            var zoom = _settingsService.Settings.DefaultZoom;
            DebugLogger.LogZoom("InitializeMap - Before SetZoom, Settings.LastZoomLevel", zoom);

            // A default zoom of zero or less falls back to 1.0.
            if (zoom <= 0)
                zoom = 1.0;

            await SetZoomAsync(zoom);
            DebugLogger.LogZoom("InitializeMap - After SetZoom complete, _currentZoom", _currentZoom);
            _mapInitialized = true;

            if (_hasPendingDeepLink)
            {
                StopMapAutoCenter();
                CenterMapOnPosition(_pendingDeepLinkX, _pendingDeepLinkY);
                DebugLogger.Log("LINK", $"Applied startup deep link: {_pendingDeepLinkX}, {_pendingDeepLinkY}");
                // Cleared only after centering, so tracking and following stay blocked until the
                // view is on the target.
                _hasPendingDeepLink = false;
            }
            else
            {
                CenterMapOnPosition(_mapCenter.X, _mapCenter.Y);
            }

            // Tracking starts only after the link has been applied, so the first position report
            // cannot pull the view away.
            EnsureClientTracking();
        }

        /// <summary>
        /// Resolves a data path, then builds the loader, renderer, marker renderer and player
        /// overlay in that order. Paths are tried in this order: a forced path; the saved path when
        /// remembering is on and it validates; the first auto-detected path; then a dialog.
        /// Cancelling the dialog leaves rendering unavailable. Every failure is reported and the
        /// method returns without throwing.
        /// </summary>
        private async Task InitializeMapRenderingAsync(string? forcedPath = null)
        {
            try
            {
                Console.WriteLine("=== Starting Map Rendering Initialization ===");

                // Get UO data path from settings
                string uoDataPath = forcedPath ?? "";

                if (string.IsNullOrEmpty(uoDataPath))
                {
                    if (_settingsService.Settings.RememberLastPath && !string.IsNullOrEmpty(_settingsService.Settings.UODataPath) 
                        && _settingsService.ValidateUODataPath(_settingsService.Settings.UODataPath))
                    {
                        uoDataPath = _settingsService.Settings.UODataPath;
                        Console.WriteLine($"Using saved UO data path: {uoDataPath}");
                    }
                    else if (_settingsService.Settings.AutoDetectUOPath)
                    {
                        var detectedPaths = _settingsService.FindValidUOPaths();
                        if (detectedPaths.Length > 0)
                        {
                            uoDataPath = detectedPaths[0];
                            Console.WriteLine($"Auto-detected UO data path: {uoDataPath}");
                        }
                    }
                }

                if (string.IsNullOrEmpty(uoDataPath) || !_settingsService.ValidateUODataPath(uoDataPath))
                {
                    Console.WriteLine("No valid UO data path found, showing dialog");
                    var pathDialog = new UODataPathDialog(_settingsService);
                    ConfigureOwnedWindow(pathDialog);
                    if (pathDialog.ShowDialog() == true && pathDialog.SelectedPath != null)
                    {
                        uoDataPath = pathDialog.SelectedPath;
                        Console.WriteLine($"User selected UO data path: {uoDataPath}");
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("No valid UO data path selected. Map rendering will not be available.", "UO Data Required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                }

                Console.WriteLine($"Final UO data path: {uoDataPath}");

                Console.WriteLine("Initializing MapLoaderService...");
                _mapLoader = new MapLoaderService(uoDataPath);
                if (await _mapLoader.InitializeAsync())
                {
                    Console.WriteLine("MapLoaderService initialized successfully");

                    Console.WriteLine("Initializing MapRenderService...");
                    _mapRenderer = new MapRenderService(_mapLoader);
                    // Index 0 is the map the renderer starts with.
                    if (await _mapRenderer.InitializeAsync(0)) // Britain/Felucca
                    {
                        Console.WriteLine("MapRenderService initialized successfully");
                        // Kept as the current map for later cache clearing.
                        _currentMapIndex = 0;
                        // The renderer starts at 800x600 and loading ends after the first layout,
                        // so it takes the canvas size here rather than waiting for a SizeChanged.
                        _mapRenderer.Resize((int)MapCanvas.ActualWidth, (int)MapCanvas.ActualHeight);

                        // Initialize Marker Service
                        if (_markerService != null)
                        {
                            Console.WriteLine("Initializing MarkerRenderService...");
                            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                            var mapDataPath = Path.Combine(baseDir, "Data");
                            // The marker renderer draws onto MapCanvas and reads icon data from
                            // the Data folder beside the executable.
                            _markerRenderer = new MarkerRenderService(MapCanvas, mapDataPath);
                            var houseIconSet = HouseIconSetService.GetActiveSet(_settingsService);
                            // The editor's static state and the marker renderer both receive the
                            // active house icon set, so they use the same icons.
                            HouseIconEditorWindow.InitializeForSet(houseIconSet);
                            _markerRenderer.ReloadHouseIconSet(houseIconSet);
                            Console.WriteLine("MarkerRenderService initialized successfully");
                        }

                        // Initialize Player Overlay Service
                        Console.WriteLine("Initializing PlayerOverlayService...");
                        _playerOverlay = new PlayerOverlayService(PlayerOverlayCanvas);
                        // The saved name scale is clamped to 0.75–2.0 here, because LoadUISettings
                        // ran before the overlay existed.
                        _playerOverlay.NameScale = Math.Clamp(_settingsService.Settings.LinkedPlayerNameScale, 0.75, 2.0);
                        // Linked-player visibility follows the menu check restored from settings.
                        _playerOverlay.ShowPlayers = ShowLinkedPlayersMenuItem.IsChecked;
                        Console.WriteLine("PlayerOverlayService initialized successfully");

                        // Apply loaded UI settings to map renderer
                        Console.WriteLine("Applying loaded UI settings to map renderer...");
                        // The tilt loaded from settings reaches the renderer only now, since the
                        // renderer did not exist when LoadUISettings ran.
                        _mapRenderer.SetTilt(_isMapTilted);
                        Console.WriteLine($"Map tilt set to: {_isMapTilted}");

                        // Set compass rotation to match map tilt position
                        CompassRotation.Angle = _isMapTilted ? 45 : 0;

                        // Set the rendered bitmap as canvas background
                        if (_mapRenderer.MapBitmap != null)
                        {
                            // Stretch None with top-left alignment draws the bitmap at its pixel
                            // size from the canvas corner; MapCanvas_SizeChanged later replaces
                            // this brush.
                            MapCanvas.Background = new ImageBrush(_mapRenderer.MapBitmap)
                            {
                                Stretch = Stretch.None,
                                AlignmentX = AlignmentX.Left,
                                AlignmentY = AlignmentY.Top
                            };
                            Console.WriteLine("Map bitmap set as canvas background");

                            UOAMClient.Models.FlatViewTransformSettings.Load();
                            // Update markers for current zoom and position
                            RefreshMarkers();

                            // Save the successful path to settings
                            _settingsService.SetUODataPath(uoDataPath);
                            Console.WriteLine("UO data path saved to settings");
                        }
                        else
                        {
                            Console.WriteLine("ERROR: MapRenderService.MapBitmap is null!");
                        }
                    }
                    else
                    {
                        Console.WriteLine("ERROR: Failed to initialize map renderer");
                        System.Windows.MessageBox.Show("Failed to initialize map renderer.", "Map Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
                else
                {
                    Console.WriteLine("ERROR: Failed to initialize map loader");
                    System.Windows.MessageBox.Show("Failed to initialize map loader. Check your UO data files.", "Map Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }

                Console.WriteLine("=== Map Rendering Initialization Complete ===");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"FATAL ERROR in map initialization: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                System.Windows.MessageBox.Show($"Error initializing map rendering: {ex.Message}", "Map Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Prepares a child window before it is shown. The window gets an owner only when this
        /// window is visible, because WPF refuses an owner that has never been shown. It also
        /// copies the topmost state and attaches position persistence.
        /// </summary>
        private void ConfigureOwnedWindow(Window window)
        {
            if (IsVisible)
                window.Owner = this;

            window.Topmost = Topmost;
            WindowPositionPersistence.Attach(window, _settingsService);
            if (IsVisible)
                WindowPositionPersistence.EnsureOnOwnerMonitor(window);
        }

        /// <summary>
        /// Pushes the current topmost state to tool windows that are open. Hidden windows, or ones
        /// not yet created, get it from ConfigureOwnedWindow the next time they are shown.
        /// </summary>
        private void SyncOwnedWindowsTopmost()
        {
            if (_markerManagerWindow?.IsVisible == true)
                _markerManagerWindow.Topmost = Topmost;
            if (_chatWindow?.IsVisible == true)
                _chatWindow.Topmost = Topmost;
            if (_houseIconEditorWindow?.IsVisible == true)
                _houseIconEditorWindow.Topmost = Topmost;
            if (_flatViewTransformEditorWindow?.IsVisible == true)
                _flatViewTransformEditorWindow.Topmost = Topmost;
        }

        /// <summary>
        /// A context menu opens in its own native popup window, so it is raised into the topmost
        /// band explicitly rather than by ownership.
        /// </summary>
        private void ElevatePopupTopmost(System.Windows.Media.Visual popupRoot)
        {
            if (PresentationSource.FromVisual(popupRoot) is HwndSource source)
                SetWindowPos(source.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        }

        // File Menu
        private void DiscardChangesAndExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Marker Menu
        private void MarkerList_Click(object sender, RoutedEventArgs e)
        {
            // One manager window is reused. Its go-to requests stop tracking and following before
            // centering, so the view is not pulled back.
            if (_markerService == null) return;

            if (_markerManagerWindow == null)
            {
                _markerManagerWindow = new MarkerManagerWindow(_markerService);
                _markerManagerWindow.GoToMarkerRequested += (s, coords) =>
                {
                    StopMapAutoCenter();
                    CenterMapOnPosition(coords.X, coords.Y);
                };
            }

            ConfigureOwnedWindow(_markerManagerWindow);
            _markerManagerWindow.Show();
            _markerManagerWindow.Focus();
        }

        private void MarkerTypes_Click(object sender, RoutedEventArgs e)
        {
            // Marker types may have changed in the dialog, so after it closes the renderer reloads
            // them and the markers are redrawn.
            var typeWindow = new MarkerTypeManagerWindow(_markerService);
            ConfigureOwnedWindow(typeWindow);
            typeWindow.ShowDialog();

            // Refresh markers if types changed (since they affect rendering)
            _markerRenderer?.ReloadMarkerTypes();
            RefreshMarkers();
        }

        private void DropMarker_Click(object sender, RoutedEventArgs e)
        {
            if (_markerService == null) return;

            // The keys of the icon cache serve as the list of available marker types; the list is
            // null when the renderer has not been created.
            var availableTypes = _markerRenderer?.IconCache.Keys.ToList();
            var editWindow = new MarkerEditWindow(_markerService, availableTypes, _settingsService);
            ConfigureOwnedWindow(editWindow);

            // Setup as new marker at viewport center
            int x = (int)_mapCenter.X;
            // The marker starts at the view center, truncated to whole tiles; for example, 1323.7
            // becomes 1323.
            int y = (int)_mapCenter.Y;
            editWindow.SetupNewMarker(x, y);

            if (editWindow.ShowDialog() == true)
            {
                RefreshMarkers();
            }
        }

        private void AddNewLabel_Click(object sender, RoutedEventArgs e) => DropMarker_Click(sender, e);
        private void EditLabels_Click(object sender, RoutedEventArgs e) => MarkerList_Click(sender, e);

        // Quick shop filters (now just text filters)
        private void ShowShopsByName_Click(object sender, RoutedEventArgs e)
        {
            // All the shop buttons share one text filter. Hiding shops clears it, which also
            // removes any custom filter set through the dialog.
            _filterText = "shop";
            ApplyFilter();
        }

        private void ShowShopsByCategory_Click(object sender, RoutedEventArgs e)
        {
            // Alias of the "shop" text filter
            ShowShopsByName_Click(sender, e);
        }

        private void ShowAllShops_Click(object sender, RoutedEventArgs e) => ShowShopsByName_Click(sender, e);

        private void HideShops_Click(object sender, RoutedEventArgs e)
        {
            _filterText = "";
            ApplyFilter();
        }

        private void Chat_Click(object sender, RoutedEventArgs e)
        {
            if (_uoamClient == null) return;

            // Created once; later calls reuse the same window.
            if (_chatWindow == null)
            {
                _chatWindow = new ChatWindow(_uoamClient);
            }

            ConfigureOwnedWindow(_chatWindow);
            _chatWindow.Show();
            _chatWindow.Focus();
        }

        private void GoToLocation_Click(object sender, RoutedEventArgs e)
        {
            var goToWindow = new GoToLocationDialog();
            ConfigureOwnedWindow(goToWindow);
            if (goToWindow.ShowDialog() == true)
            {
                StopMapAutoCenter();
                CenterMapOnPosition(goToWindow.X, goToWindow.Y);
            }
        }

        private async void SetUODataPath_Click(object sender, RoutedEventArgs e)
        {
            var pathDialog = new UODataPathDialog(_settingsService);
            ConfigureOwnedWindow(pathDialog);
            if (pathDialog.ShowDialog() == true && !string.IsNullOrEmpty(pathDialog.SelectedPath))
            {
                // Initialization runs again with the chosen path and replaces the loader and
                // renderer fields. The new renderer starts at its own view, so it is brought to the
                // window's center and zoom, as InitializeMap does at start.
                await InitializeMapRenderingAsync(pathDialog.SelectedPath);
                await SetZoomAsync(_currentZoom);
            }
        }

        private void RecacheMap_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clears the cache for the current map, then rebuilds it on a background task
                // without waiting for it. Completion or failure is reported by a message box
                // posted back to the UI thread.
                if (_mapLoader == null)
                {
                    System.Windows.MessageBox.Show("Map loader not initialized.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                var result = System.Windows.MessageBox.Show("This will clear the map cache and regenerate it. This may take several minutes.\n\nDo you want to continue?", "Re-cache Map", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    // Only the current map's cache is cleared.
                    _mapLoader.ClearCache(_currentMapIndex);
                    
                    if (_mapRenderer != null)
                    {
                        System.Windows.MessageBox.Show("Re-generating map cache. This may take several minutes...", "Re-caching", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        
                        Task.Run(async () => {
                            try {
                                await _mapRenderer.PreRenderFullMapAsync();
                                Dispatcher.BeginInvoke(() => {
                                    System.Windows.MessageBox.Show("Map cache regenerated successfully!", "Complete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                                });
                            } catch (Exception ex) {
                                Dispatcher.BeginInvoke(() => {
                                    System.Windows.MessageBox.Show($"Error re-generating cache: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                                });
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error re-caching map: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            var filterDialog = new FilterDialog(_filterText);
            ConfigureOwnedWindow(filterDialog);
            if (filterDialog.ShowDialog() == true)
            {
                // A dialog that returns null text clears the filter.
                _filterText = filterDialog.FilterText ?? string.Empty;
                ApplyFilter();
            }
        }

        private void ApplyFilter()
        {
            // Without a marker renderer the text stays only in _filterText and is applied the next
            // time this runs.
            if (_markerRenderer != null)
            {
                _markerRenderer.SetFilter(_filterText);
                RefreshMarkers();
            }
        }

        // Map Menu
        private void TopMost_Click(object sender, RoutedEventArgs e)
        {
            // Reads the check state the menu item has already toggled; keyboard callers flip
            // IsChecked first for the same reason.
            if (sender is MenuItem menuItem)
            {
                this.Topmost = menuItem.IsChecked;
                _settingsService.Settings.TopMost = menuItem.IsChecked;
                SyncOwnedWindowsTopmost();
                SaveUISettings();
            }
        }

        private void TiltMap_Click(object sender, RoutedEventArgs e)
        {
            // Ignored until the renderer exists. The compass turns to 45 degrees for the tilted
            // view, and UpdateMapPosition re-projects the overlays under the new projection before
            // settings are saved.
            if (sender is MenuItem menuItem && _mapRenderer != null)
            {
                _isMapTilted = menuItem.IsChecked;
                _mapRenderer.SetTilt(menuItem.IsChecked);
                CompassRotation.Angle = _isMapTilted ? 45 : 0;
                UpdateMapPosition();

                // SAVE TILT SETTING
                SaveUISettings();
            }
        }

        private void InitializeDrawingSystem()
        {
            try
            {
                // The drawing surface is sized to the current map, and an unknown index falls back
                // to 7168 by 4096. Overlays are stored under Data/Overlays beside the executable.
                var (width, height) = MapDimensions.Dimensions.TryGetValue(_currentMapIndex, out var dimensions)
                    ? dimensions
                    : (7168, 4096);
                var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Overlays");
                _drawingService = new DrawingService(root, _currentMapIndex, width, height);
                DrawingOverlay.Initialize(_drawingService);

                var settings = _settingsService.Settings;
                // Image and text placement are transient tools; startup falls back to the brush.
                var tool = Enum.TryParse<DrawingTool>(settings.LastDrawingTool, true, out var savedTool) ? savedTool : DrawingTool.Brush;
                if (tool == DrawingTool.Image || tool == DrawingTool.Text)
                    tool = DrawingTool.Brush;
                System.Windows.Media.Color color;
                // A color string that is missing or does not parse falls back to red.
                try { color = (System.Windows.Media.Color)ColorConverter.ConvertFromString(settings.DrawingColor); }
                catch { color = System.Windows.Media.Colors.Red; }
                DrawingPanel.Initialize(_drawingService, tool, settings.DrawingBrushSize, color);
                DrawingPanel.ToolChanged += DrawingPanel_ToolChanged;
                DrawingPanel.ImageRequested += DrawingPanel_ImageRequested;
                DrawingPanel.TextRequested += DrawingPanel_TextRequested;
                // These events keep the panel and the overlay in step: the panel edits placement
                // values, the overlay reports drag changes back, and finishing or cancelling a
                // placement returns to the brush.
                DrawingPanel.ApplyPlacementRequested += (_, _) => DrawingOverlay.ApplyPlacement();
                DrawingPanel.CancelPlacementRequested += (_, _) => DrawingOverlay.CancelPlacement();
                DrawingPanel.CloseRequested += (_, _) => SetDrawMode(false);
                DrawingPanel.PlacementValuesChanged += (_, _) =>
                    DrawingOverlay.UpdatePlacement(DrawingPanel.PlacementWidthValue, DrawingPanel.PlacementHeightValue, DrawingPanel.PlacementAngleValue);
                DrawingPanel.ImportRequested += async (_, _) => await ImportOverlayAsync();
                DrawingPanel.ExportRequested += async (_, _) => await ExportOverlayAsync(true);
                DrawingOverlay.PlacementChanged += (_, _) => DrawingPanel.SetPlacement(DrawingOverlay.Placement);
                DrawingOverlay.PlacementCompleted += (_, _) => FinishPlacement();
                DrawingOverlay.PlacementCancelled += (_, _) => FinishPlacement();
                // Called once so the overlay starts with the panel's restored tool, size and
                // color.
                DrawingPanel_ToolChanged(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Drawing overlays could not be initialized: " + ex.Message,
                    "Drawings", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Copies tool, size and color to the overlay. The cursor changes only in draw mode;
        /// outside it the canvas keeps the arrow set by SetDrawMode.
        /// </summary>
        private void DrawingPanel_ToolChanged(object? sender, EventArgs e)
        {
            DrawingOverlay.Tool = DrawingPanel.SelectedTool;
            DrawingOverlay.BrushSize = DrawingPanel.BrushSize;
            DrawingOverlay.DrawingColor = DrawingPanel.SelectedColor;

            // Hide the native cursor for the brush and eraser; use a crosshair for the other tools.
            if (_drawMode)
            {
                MapCanvas.Cursor = DrawingPanel.SelectedTool is DrawingTool.Brush or DrawingTool.Eraser
                    ? System.Windows.Input.Cursors.None
                    : System.Windows.Input.Cursors.Cross;
            }
        }

        private void DrawMode_Click(object sender, RoutedEventArgs e)
        {
            SetDrawMode(DrawModeMenuItem.IsChecked);
        }

        /// <summary>
        /// Switches the drawing panel and overlay on or off. Entering draw mode leaves minimal mode
        /// first. Draw mode stays off when the drawing service failed to initialize.
        /// </summary>
        private void SetDrawMode(bool enabled)
        {
            if (enabled && _isMinimalMode)
                ToggleMinimalMode();

            _drawMode = enabled && _drawingService != null;
            DrawModeMenuItem.IsChecked = _drawMode;
            DrawingOverlay.IsDrawingEnabled = _drawMode;
            // Linked-player markers stop receiving mouse hits while drawing, so strokes over them
            // reach the map.
            PlayerOverlayCanvas.IsHitTestVisible = !_drawMode;
            DrawingPanel.Visibility = _drawMode ? Visibility.Visible : Visibility.Collapsed;
            DrawingPanelSplitter.Visibility = _drawMode ? Visibility.Visible : Visibility.Collapsed;
            DrawingSplitterColumn.Width = _drawMode ? new GridLength(5) : new GridLength(0);
            // The open panel's width, as the splitter left it, is kept before the column collapses.
            if (DrawingPanelColumn.Width.Value > 0)
                _settingsService.Settings.DrawingPanelWidth = DrawingPanelColumn.Width.Value;
            // The saved width is clamped to 230–520; for example, a stored 600 opens at 520.
            DrawingPanelColumn.Width = _drawMode
                ? new GridLength(Math.Clamp(_settingsService.Settings.DrawingPanelWidth, 230, 520))
                : new GridLength(0);
            MapCanvas.Cursor = _drawMode
                ? (DrawingPanel.SelectedTool is DrawingTool.Brush or DrawingTool.Eraser
                    ? System.Windows.Input.Cursors.None
                    : System.Windows.Input.Cursors.Cross)
                : System.Windows.Input.Cursors.Arrow;
            if (!_drawMode)
            {
                // Leaving draw mode abandons any unfinished stroke or placement and hides the
                // brush cursor.
                DrawingOverlay.CancelActiveOperation();
                DrawingOverlay.SetCursor(null);
            }
            SaveUISettings();
        }

        /// <summary>
        /// Cancelling the file dialog, or failing to load the image, returns to the brush, since
        /// the image tool has nothing to place.
        /// </summary>
        private void DrawingPanel_ImageRequested(object? sender, EventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Place Image on Map",
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*",
                CheckFileExists = true
            };

            if (dialog.ShowDialog(this) != true)
            {
                DrawingPanel.ActivateTool(DrawingTool.Brush);
                return;
            }

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open and
                // load errors are raised inside this try.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(dialog.FileName);
                image.EndInit();

                // The pixel count is computed in 64 bits; for example, 12000 × 9000 = 108,000,000
                // is rejected.
                if ((long)image.PixelWidth * image.PixelHeight > 100000000L)
                    throw new InvalidDataException("Images larger than 100 megapixels are not supported.");

                // Freezing makes the bitmap immutable and usable from other threads.
                image.Freeze();
                // The initial placement fits the longest side into 512 units without enlarging.
                // For example, 2048 × 1024 gives scale 0.25 and 512 × 256, while 300 × 200 keeps
                // its size; Math.Max keeps each side at least 1.
                double scale = Math.Min(1.0, 512.0 / Math.Max(image.PixelWidth, image.PixelHeight));
                DrawingOverlay.BeginPlacement(image, _mapRenderer?.CurrentCenter ?? _mapCenter, Math.Max(1,image.PixelWidth * scale), Math.Max(1,image.PixelHeight * scale));
                DrawingPanel.SetPlacement(DrawingOverlay.Placement);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "The image could not be loaded: " + ex.Message, "Place Image",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                DrawingPanel.ActivateTool(DrawingTool.Brush);
            }
        }

        private void DrawingPanel_TextRequested(object? sender, EventArgs e)
        {
            // The text window renders the text into a bitmap in the current color, and that bitmap
            // is placed at its native size, like an image.
            var window = new DrawingTextWindow(DrawingPanel.SelectedColor) { Owner = this };
            if (window.ShowDialog() == true && window.TextBitmap != null)
            {
                DrawingOverlay.BeginPlacement(window.TextBitmap, _mapRenderer?.CurrentCenter ?? _mapCenter, window.TextBitmap.PixelWidth, window.TextBitmap.PixelHeight);
                DrawingPanel.SetPlacement(DrawingOverlay.Placement);
                return;
            }

            DrawingPanel.ActivateTool(DrawingTool.Brush);
        }

        /// <summary>
        /// Completing and cancelling a placement both clear the panel's placement fields and return
        /// to the brush.
        /// </summary>
        private void FinishPlacement()
        {
            DrawingPanel.SetPlacement(null);
            DrawingPanel.ActivateTool(DrawingTool.Brush);
        }

        private async void ImportOverlay_Click(object sender, RoutedEventArgs e)
        {
            await ImportOverlayAsync();
        }

        private async void ExportOverlay_Click(object sender, RoutedEventArgs e)
        {
            await ExportOverlayAsync(false);
        }

        /// <summary>
        /// Imports layers from the chosen file and remembers its folder. Any failure shows a
        /// message box and leaves the remembered folder unchanged.
        /// </summary>
        private async Task ImportOverlayAsync()
        {
            if (_drawingService == null)
                return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import UOAM Overlay",
                Filter = "UOAM overlays|*.uoamoverlay|All files|*.*",
                InitialDirectory = GetExistingOverlayDirectory()
            };

            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                var imported = await _drawingService.ImportAsync(dialog.FileName);
                _settingsService.Settings.LastOverlayDirectory = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
                _settingsService.SaveSettings();
                System.Windows.MessageBox.Show(this, $"Imported {imported} layer{(imported == 1 ? string.Empty : "s")}.",
                    "Import Overlay", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "The overlay could not be imported: " + ex.Message,
                    "Import Overlay", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A null layer list exports every layer. The all-or-selected question is asked only when
        /// it is offered and a layer is selected, and Cancel stops before the file dialog opens.
        /// </summary>
        private async Task ExportOverlayAsync(bool offerSelectedLayer)
        {
            if (_drawingService == null)
                return;

            IEnumerable<Guid>? layerIds = null;

            if (offerSelectedLayer && DrawingPanel.SelectedLayerId is Guid selectedLayerId)
            {
                var answer = System.Windows.MessageBox.Show(this,
                    "Export all layers?\n\nChoose No to export only the selected layer.",
                    "Export Overlay", System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Question);

                if (answer == System.Windows.MessageBoxResult.Cancel)
                    return;
                if (answer == System.Windows.MessageBoxResult.No)
                    layerIds = new[] { selectedLayerId };
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export UOAM Overlay",
                Filter = "UOAM overlays|*.uoamoverlay",
                DefaultExt = ".uoamoverlay",
                AddExtension = true,
                FileName = "UOAM-Overlay.uoamoverlay",
                InitialDirectory = GetExistingOverlayDirectory()
            };

            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                await _drawingService.ExportAsync(dialog.FileName, layerIds);
                _settingsService.Settings.LastOverlayDirectory = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
                _settingsService.SaveSettings();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "The overlay could not be exported: " + ex.Message,
                    "Export Overlay", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Falls back to Data/Overlays beside the executable when the remembered folder is empty or
        /// no longer exists.
        /// </summary>
        private string GetExistingOverlayDirectory()
        {
            var directory = _settingsService.Settings.LastOverlayDirectory;
            return Directory.Exists(directory) ? directory : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Overlays");
        }

        private void ShowIcons_Click(object sender, RoutedEventArgs e)
        {
            // The menu has already toggled its check; the setting is copied, markers are redrawn,
            // and then all settings are saved.
            _settingsService.Settings.ShowIcons = ShowIconsMenuItem.IsChecked;
            RefreshMarkers();
            SaveUISettings();
        }

        private void ShowLinkedPlayers_Click(object sender, RoutedEventArgs e)
        {
            // The overlay's own flag is toggled and the menu check is set from it, so the two
            // match. Before the overlay exists, the click changes only the menu check.
            if (_playerOverlay != null)
            {
                var menuItem = (MenuItem)sender;
                _playerOverlay.ShowPlayers = !_playerOverlay.ShowPlayers;
                menuItem.IsChecked = _playerOverlay.ShowPlayers;
                Console.WriteLine($"Linked players display: {_playerOverlay.ShowPlayers}");
                SaveUISettings();
            }
        }

        private void LinkedPlayerNameSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Returns while the overlay or the label is missing, which covers the initial value
            // set during LoadUISettings.
            if (_playerOverlay == null || LinkedPlayerNameSizeLabel == null)
                return;

            var scale = Math.Clamp(e.NewValue, 0.75, 2.0);
            _playerOverlay.NameScale = scale;
            UpdateLinkedPlayerNameSizeLabel(scale);

            if (_settingsService != null)
            {
                _settingsService.Settings.LinkedPlayerNameScale = scale;
                // Settings are saved on every slider step.
                _settingsService.SaveSettings();
            }
        }

        private void UpdateLinkedPlayerNameSizeLabel(double scale)
        {
            if (LinkedPlayerNameSizeLabel == null)
                return;

            // Shown as a whole percentage; for example, 1.25 becomes "125%".
            LinkedPlayerNameSizeLabel.Text = $"{Math.Round(scale * 100):0}%";
        }

        private void ShowCursorCoords_Click(object sender, RoutedEventArgs e)
        {
            // Turning coordinates off hides the bottom-left text; turning them on shows it at the
            // next mouse move.
            _showMouseCoordinates = ShowCursorCoordsMenuItem.IsChecked;
            _settingsService.Settings.ShowMouseCoordinates = _showMouseCoordinates;
            _settingsService.SaveSettings();
            if (!_showMouseCoordinates)
                BottomLeftCoords.Visibility = Visibility.Collapsed;
        }

        private void ShowGrid_Click(object sender, RoutedEventArgs e)
        {
            // Grid lines are drawn by the marker overlay, so redrawing the markers applies the
            // change.
            _showGrid = ShowGridMenuItem.IsChecked;
            _settingsService.Settings.ShowGrid = _showGrid;
            _settingsService.SaveSettings();
            RefreshMarkers();
        }

        // Keyboard Shortcuts
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Shift+D: Toggle draw mode.
            if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.D)
            {
                // Checked before the plain Ctrl shortcuts, because Ctrl+Shift+D and Ctrl+D differ
                // only by Shift.
                SetDrawMode(!_drawMode);
                e.Handled = true;
                return;
            }

            // In draw mode, Ctrl+Z and Ctrl+Y undo and redo and take precedence over the Ctrl+Z
            // default-zoom shortcut below. Escape cancels a running fill and the active operation,
            // and Enter applies a pending placement.
            if (_drawMode)
            {
                if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z)
                {
                    _drawingService?.Undo();
                    e.Handled = true;
                    return;
                }
                if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y)
                {
                    _drawingService?.Redo();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    _fillCancellation?.Cancel();
                    DrawingOverlay.CancelActiveOperation();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Enter && DrawingOverlay.HasPlacement)
                {
                    DrawingOverlay.ApplyPlacement();
                    e.Handled = true;
                    return;
                }
            }
            
            // The modifier comparison is exact, so Ctrl+Shift combinations other than D fall
            // through unhandled.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                switch (e.Key)
                {
                    case Key.S: // Ctrl+S - Show labels
                        ToggleShowLabels_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.H: // Ctrl+H - Hide labels
                        ToggleHideLabels_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.M: // Ctrl+M - Drop marker
                        DropMarker_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.G: // Ctrl+G - GoTo
                        GoToLocation_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.I: // Ctrl+I - Show Icons
                        // Shortcuts for checkable items flip IsChecked first, because their click
                        // handlers read the new state from the menu item.
                        ShowIconsMenuItem.IsChecked = !ShowIconsMenuItem.IsChecked;
                        ShowIcons_Click(ShowIconsMenuItem, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.T: // Ctrl+T - Tilt map
                        TiltMapMenuItem.IsChecked = !TiltMapMenuItem.IsChecked;
                        TiltMap_Click(TiltMapMenuItem, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.Z: // Ctrl+Z - Default: apply the user's saved Default Zoom
                        ApplyDefaultZoom_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.C: // Ctrl+C - FullMap
                        FullMap_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.D: // Ctrl+D - Toggle grid lines
                        ShowGridMenuItem.IsChecked = !ShowGridMenuItem.IsChecked;
                        ShowGrid_Click(ShowGridMenuItem, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.K: // Ctrl+K - Marker List
                        MarkerList_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.L: // Ctrl+L - Link to Server
                        LinkToServer_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.P: // Ctrl+P - Player List
                        PlayerList_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.J: // Ctrl+J - Chat Room
                        ChatRoom_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.F: // Ctrl+F - Track Player
                        TrackPlayerMenuItem.IsChecked = !TrackPlayerMenuItem.IsChecked;
                        TrackPlayer_Click(TrackPlayerMenuItem, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.O: // Ctrl+O - Always on top
                        TopMostMenuItem.IsChecked = !TopMostMenuItem.IsChecked;
                        TopMost_Click(TopMostMenuItem, new RoutedEventArgs());
                        e.Handled = true;
                        break;

                    case Key.U: // Ctrl+U - Select UO client
                        SelectClient_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        break;
                }
            }
            // Arrow keys for map navigation

            else if (Keyboard.Modifiers == ModifierKeys.None)
            {
                // Arrow keys pan only when no modifier is held; NavigateMap converts the screen
                // direction for the tilted view.
                switch (e.Key)
                {
                    case Key.Up:
                        NavigateMap(0, -1); // North (Up)
                        e.Handled = true;
                        break;
                    case Key.Down:
                        NavigateMap(0, 1); // South (Down)
                        e.Handled = true;
                        break;
                    case Key.Left:
                        NavigateMap(-1, 0); // West (Left)
                        e.Handled = true;
                        break;
                    case Key.Right:
                        NavigateMap(1, 0); // East (Right)
                        e.Handled = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Moves the center by half the visible height per key press. At zoom 1 on a 600-pixel
        /// canvas, the step is 300 world units in the flat view. In the tilted view the visible
        /// height is halved to 300 and the step is 150, so Up (0,-1) becomes the world move
        /// (-150,-150), the diagonal that appears straight up.
        /// </summary>
        private void NavigateMap(int dx, int dy)
        {
            StopMapAutoCenter();

            // The visible logical vertical area is halved in tilted mode.
            double canvasLogicalHeight = MapCanvas.ActualHeight / _currentZoom;
            if (_isMapTilted)
            {
                canvasLogicalHeight /= 2;
            }

            double viewportHalf = canvasLogicalHeight / 2.0;

            // Move the world center by half of the visible viewport per arrow press.
            double isoDx = viewportHalf * dx;
            double isoDy = viewportHalf * dy;

            double worldDx, worldDy;
            if (_isMapTilted)
            {
                // Rotates the screen step into world axes: screen right is world +X and −Y, screen
                // down is world +X and +Y.
                worldDx = isoDx + isoDy;
                worldDy = isoDy - isoDx;
            }
            else
            {
                worldDx = isoDx;
                worldDy = isoDy;
            }

            double newX = _mapCenter.X + worldDx;
            double newY = _mapCenter.Y + worldDy;

            CenterMapOnPosition(newX, newY);
        }

        /// <summary>
        /// Switches to the flat view, zooms to 1/8 and centers on the middle of the map, then sizes
        /// the window so the map area shows the whole map at that zoom; for example, a 7168 by 4096
        /// map needs 896 by 512 plus the window chrome.
        /// </summary>
        private async void FullMap_Click(object sender, RoutedEventArgs e)
        {
            StopMapAutoCenter();

            // Flat Map Mode
            if (_isMapTilted)
            {
                TiltMapMenuItem.IsChecked = false;
                TiltMap_Click(TiltMapMenuItem, new RoutedEventArgs());
            }

            // Set zoom to minimum (1/8) to see the full map; awaited, so the centring below renders
            // at that zoom.
            await SetZoomAsync(0.125);

            // ZOOM TO FIT THE ENTIRE MAP IN THE WINDOW
            if (MapDimensions.Dimensions.TryGetValue(_currentMapIndex, out var dims))
            {
                // Center on the middle of the map
                CenterMapOnPosition(dims.Width / 2.0, dims.Height / 2.0);

                // Force window to perfectly fit the full map at 1/8 zoom
                double targetWidth = dims.Width * 0.125;
                double targetHeight = dims.Height * 0.125;

                // Ensure the window is sized EXACTLY to the full map (for 1:1 viewing)
                double chromeWidth = this.ActualWidth - MapContainer.ActualWidth;
                double chromeHeight = this.ActualHeight - MapContainer.ActualHeight;
                
                // Chrome is whatever the window adds around the map container, measured before the
                // window is resized.
                this.Width = targetWidth + chromeWidth;
                this.Height = targetHeight + chromeHeight;
            }
        }

        private void Zoom_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                // Menu tags hold the zoom in invariant culture, such as "0.25", so parsing does
                // not depend on the user's decimal separator.
                var tag = menuItem.Tag as string;
                if (tag != null && double.TryParse(tag, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double zoom))
                {
                    SetZoom(zoom);
                }
            }
        }

        private void SetDefaultZoom_Click(object sender, RoutedEventArgs e)
        {
            // Capture whatever zoom the map is currently at and persist it as the new default
            _settingsService.Settings.DefaultZoom = _currentZoom;
            _settingsService.SaveSettings();
            UpdateDefaultZoomMenuLabel();
        }

        private void ApplyDefaultZoom_Click(object sender, RoutedEventArgs e)
        {
            var defaultZoom = _settingsService.Settings.DefaultZoom > 0 ? _settingsService.Settings.DefaultZoom : 1.0;
            SetZoom(defaultZoom);
        }

        private void UpdateDefaultZoomMenuLabel()
        {
            var defaultZoom = _settingsService.Settings.DefaultZoom > 0 ? _settingsService.Settings.DefaultZoom : 1.0;
            // For example, a default of 0.5 is shown as "Default: 1/2x (Ctrl+Z)".
            ApplyDefaultZoomMenuItem.Header = "Default: " + FormatZoomLevel(defaultZoom) + " (Ctrl+Z)";
        }

        private void ShowStatics_Click(object sender, RoutedEventArgs e)
        {
        }

        private void HideStatics_Click(object sender, RoutedEventArgs e)
        {
        }

        private void NormalView_Click(object sender, RoutedEventArgs e)
        {
        }

        private void XRayView_Click(object sender, RoutedEventArgs e)
        {
        }

        private void SelectWorld_Click(object sender, RoutedEventArgs e)
        {
            // Select world (Felucca, Trammel, Ilshenar, Malas, Tokuno)
            if (sender is MenuItem menuItem)
            {
                // Uncheck all other world items
                foreach (MenuItem item in ((MenuItem)menuItem.Parent).Items)
                {
                    if (item is { IsCheckable: true })
                    {
                        item.IsChecked = false;
                    }
                }

                // Check this world item
                menuItem.IsChecked = true;

                System.Windows.MessageBox.Show($"Selected world: {menuItem.Header}", "World Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // Options Menu
        private void DataFilesLocation_Click(object sender, RoutedEventArgs e)
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderDialog.Description = "Select UO client data files location";
            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.Windows.MessageBox.Show($"Data files location set to: {folderDialog.SelectedPath}", "UOAM", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void FeluccaPerf_Click(object sender, RoutedEventArgs e)
        {
        }

        private void TrammelPerf_Click(object sender, RoutedEventArgs e)
        {
        }

        private void IlshenarPerf_Click(object sender, RoutedEventArgs e)
        {
        }

        private void MalasPerf_Click(object sender, RoutedEventArgs e)
        {
        }

        private void TokunoPerf_Click(object sender, RoutedEventArgs e)
        {
        }

        private void AdditionalSettings_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The chosen hue becomes the global default for new connections and is saved as four hex
        /// digits, such as "0021" for hue 0x0021, the form LoadUISettings parses back. A live
        /// connection changes only if the user agrees to reconnect with the same host, port,
        /// password and name.
        /// </summary>
        private async void ColorPicker_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var colorPicker = new ColorPickerWindow();
                ConfigureOwnedWindow(colorPicker);
                await colorPicker.LoadColors(0, 300);

                if (colorPicker.ShowDialog() == true)
                {
                    // Use the selected hue as the player color
                    ushort rawHue = colorPicker.SelectedHue;
                    
                    // Update global so all new connections use this color
                    ColorPickerWindow.GlobalSelectedHue = rawHue;
                    
                    // Save player color
                    _settingsService.Settings.UOAMLastPlayerColor = rawHue.ToString("X4");
                    _settingsService.SaveSettings();
                    
                    Console.WriteLine($"Selected hue {rawHue:X4} and updated connection settings.");
                    
                    // SYNC: If we are already connected to UOAM, offer to reconnect
                    if (_uoamClient != null && _uoamClient.IsConnected)
                    {
                        if (System.Windows.MessageBox.Show("To apply the new color to the server, you must reconnect.\n\nReconnect now?", 
                            "Color Changed", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                        {
                            // Save current connection settings
                            string host = _uoamClient.Settings.Host;
                            int port = _uoamClient.Settings.Port;
                            string pwd = _uoamClient.Settings.Password;
                            string name = _uoamClient.Settings.PlayerName;
                            string newColor = rawHue.ToString("X4");

                            // Disconnect
                            await _uoamClient.DisconnectAsync();
                            await Task.Delay(500); // Give it a moment

                            // Reconnect immediately
                            var settings = new UOAMClient.Models.UOAMServerSettings
                            {
                                Host = host,
                                Port = port,
                                Password = pwd,
                                PlayerName = name,
                                PlayerColor = newColor
                            };
                            // Reconnects with the new color; a failed connection is not reported
                            // here, and exceptions reach the outer catch.
                            await _uoamClient.ConnectAsync(settings);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error opening color picker: {ex.Message}", "Color Picker Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Appends one timestamped line to the application log. Any failure is swallowed, so
        /// logging does not interrupt the caller.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                string logMessage = $"[{DateTime.Now:HH:mm:ss.fff}] MAIN_WINDOW: {message}{Environment.NewLine}";
                AppLogPaths.AppendText("uoamclient.log", logMessage);
            }
            catch { }
        }

        // Tools Menu
        private void TrackPlayer_Click(object sender, RoutedEventArgs e)
        {
            // Toggles following the local client. Turning it on binds the tracker to the selected
            // client, shows the name and centers at once on a known position; with no client
            // selected it turns itself back off. Turning it off only hides the name: the tracker
            // keeps running, and OnPositionUpdated stops recentering because _trackPlayer is
            // false.
            if (sender is MenuItem menuItem)
            {
                // Tracking the local player and following a linked player exclude each other.
                StopFollowingPlayer();
                _trackPlayer = menuItem.IsChecked;

                if (_trackPlayer)
                {
                    // Start position tracking
                    if (_selectedClient != null)
                    {
                        Console.WriteLine($"Starting tracking for client: {_selectedClient.Name}");
                        _positionTrackingService.SetClient(_selectedClient);
                        _positionTrackingService.StartTracking();

                        // Show player name immediately
                        PlayerNameLabel.Visibility = Visibility.Visible;

                        // IMMEDIATE CENTERING: If we already have a position, center right now
                        var currentPos = _positionTrackingService.GetCurrentPosition();
                        if (currentPos != null)
                        {
                            CenterMapOnPosition(currentPos.Value.x, currentPos.Value.y);
                        }
                    }
                    else
                    {
                        Console.WriteLine("No client selected for player tracking");
                        _trackPlayer = false;
                    }
                }
                else
                {
                    // Stop position tracking
                    Console.WriteLine("Stopping player tracking");
                    PlayerNameLabel.Visibility = Visibility.Collapsed;
                }

                // Resyncs the menu check, which matters when the request was refused because no
                // client was selected.
                UpdateTrackPlayerMenuItems();

                // SAVE TRACKING SETTING
                SaveUISettings();
            }
        }

        /// <summary>
        /// Clears tracking without touching the tracking service, so position updates keep arriving
        /// and are still sent to the server.
        /// </summary>
        private void EnsureTrackingStopped()
        {
            if (!_trackPlayer)
                return;

            _trackPlayer = false;
            PlayerNameLabel.Visibility = Visibility.Collapsed;
            UpdateTrackPlayerMenuItems();
        }

        private void StopFollowingPlayer()
        {
            _followPlayerName = null;
        }

        /// <summary>
        /// Following a linked player replaces tracking. The first centering happens now; later ones
        /// happen on each player-list update.
        /// </summary>
        private void StartFollowingPlayer(string playerName, double x, double y)
        {
            EnsureTrackingStopped();
            _followPlayerName = playerName;
            CenterMapOnPosition(x, y);
        }

        /// <summary>
        /// Called by every manual navigation, so neither the local player nor a followed player
        /// pulls the view back.
        /// </summary>
        private void StopMapAutoCenter()
        {
            StopFollowingPlayer();
            EnsureTrackingStopped();
        }

        // UOAM Menu
        private void SelectClient_Click(object sender, RoutedEventArgs e)
        {
            var clientSelectionWindow = new ClientSelectionDialog();
            ConfigureOwnedWindow(clientSelectionWindow);
            if (clientSelectionWindow.ShowDialog() == true)
            {
                if (clientSelectionWindow.SelectedClient != null)
                {
                    BindSelectedClient(clientSelectionWindow.SelectedClient);
                    // While tracking runs, the chosen client takes over from the one tracked so
                    // far; otherwise tracking starts for it.
                    if (_positionTrackingService.IsTracking)
                        _positionTrackingService.SetClient(clientSelectionWindow.SelectedClient);
                    EnsureClientTracking();
                }
            }
        }

        private async void Calibrate_Click(object sender, RoutedEventArgs e)
        {
            // Calibrate map coordinates with server
            CalibrateMapCoordinates();
        }

        /// <summary>
        /// The dialog either asks for a disconnect or returns settings to connect with. The overlay
        /// learns the local player name only after a successful connection.
        /// </summary>
        private async void LinkToServer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool isConnected = _uoamClient?.IsConnected ?? false;

                var connectionDialog = new UOAMConnectionDialog(_settingsService, isConnected);
                ConfigureOwnedWindow(connectionDialog);
                if (connectionDialog.ShowDialog() == true)
                {
                    if (connectionDialog.RequestDisconnect)
                    {
                        // User explicitly requested to disconnect from the dialog
                        _uoamClient?.Disconnect();
                    }
                    else if (connectionDialog.Settings != null && _uoamClient != null)
                    {
                        if (await _uoamClient.ConnectAsync(connectionDialog.Settings))
                        {
                            // Update the overlay's local player name after successful connection
                            if (_playerOverlay != null)
                            {
                                _playerOverlay.LocalPlayerName = connectionDialog.Settings.PlayerName;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error connecting to UOAM server: " + ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BreakConnection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_uoamClient?.IsConnected == true)
                {
                    await _uoamClient.DisconnectAsync();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error disconnecting from UOAM server: " + ex.Message, "Disconnection Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CopySettings_Click(object sender, RoutedEventArgs e)
        {
            CopySettingsToClipboard();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to a fixed version string when the assembly has no version.
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.1.4";
            System.Windows.MessageBox.Show(
                "UO Auto Map Standalone\n\n" +
                "A standalone version of ClassicUO's world map\n" +
                "Made to be compatible with the Everstone shard UOAMServer\n\n" +
                "Version " + version + "\n\n" +
                "Join the Discord or Forums for any questions or bugs:\n" +
                "Discord: https://chat.everstone.example\n" +
                "Forums: https://everstone.example/forum/index.php\n" +
                "Website: https://everstone.example",
                "About UOAM",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }

        // Map Interaction
        private void MapCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Zoom with mouse wheel
            if (e.Delta > 0)
            {
                // Each notch multiplies or divides the zoom by 1.25 within the range 1/8 to 16,
                // for example 1 → 1.25 → 1.5625. Only the sign of Delta is used, so each wheel
                // event counts as one full step.
                double newZoom = Math.Min(_currentZoom * 1.25, 16); // Max zoom 16
                SetZoom(newZoom);
            }
            else
            {
                double newZoom = Math.Max(_currentZoom / 1.25, 0.125); // Min zoom 1/8
                SetZoom(newZoom);
            }

            // SAVE ZOOM SETTING (only after map is fully initialized)
            if (_mapInitialized)
                SaveUISettings();
        }

        /// <summary>
        /// Handles, in this order: the drawing cursor and stroke, map panning or minimal-mode
        /// window dragging, the coordinate readouts, and the marker tooltip. Stroke input is
        /// skipped while panning, so a middle-button pan does not also paint.
        /// </summary>
        private void MapCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Handle dragging for map scrolling
            Point currentPos = e.GetPosition(MapCanvas);

            if (_drawMode)
            {
                // The brush preview follows the pointer in world coordinates even when no button
                // is pressed.
                DrawingOverlay.SetCursor(DrawingOverlay.ScreenToWorld(currentPos));
                if (!_isDragging &&
                    (e.LeftButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed))
                {
                    DrawingOverlay.PointerMove(currentPos, Keyboard.Modifiers);
                }
            }

            if (_isDragging && _isMapPanning &&
                (e.LeftButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed))
            {
                double deltaX = currentPos.X - _lastMousePosition.X;
                double deltaY = currentPos.Y - _lastMousePosition.Y;

                // The screen distance moved since the last event, converted to a world distance
                // for the current zoom and tilt.
                PanMapByScreenDelta(deltaX, deltaY);
            }
            // Handle dragging for window movement in minimal mode
            else if (_isDragging && _isMinimalMode && e.LeftButton == MouseButtonState.Pressed)
            {
                // Window coordinates are used here because the window itself moves under the
                // pointer.
                Point windowPos = e.GetPosition(this);
                double deltaX = windowPos.X - _lastMousePosition.X;
                double deltaY = windowPos.Y - _lastMousePosition.Y;

                Left += deltaX;
                Top += deltaY;

                // Update last position for next move event
                _lastMousePosition = windowPos;
            }
            
            // Update Mouse Coordinates
            if (_showMouseCoordinates)
            {
                var worldCoords = CoordinateConverter.ScreenToWorld(currentPos, _mapCenter, _currentZoom, _isMapTilted, MapCanvas.ActualWidth, MapCanvas.ActualHeight);
                // Display in X,Y format (flat world coordinates, same as classic UO)
                BottomLeftCoords.Text = $"{worldCoords.X:F0},{worldCoords.Y:F0}";
                BottomLeftCoords.Visibility = Visibility.Visible;
            }

            _lastMousePosition = currentPos;

            // Update mouse cursor position display
            UpdateMouseCoordinates(currentPos);
            // Marker Tooltip Logic
            if (MarkerOverlay != null && !_isDragging)
            {
                var marker = MarkerOverlay.GetMarkerAt(currentPos);
                // A tooltip is shown only when the marker's name is not already drawn as a
                // permanent label.
                if (marker != null && (!_showLabels || !MarkerOverlay.HasPermanentLabel(marker)))
                {
                    MarkerTooltip.Visibility = Visibility.Visible;
                    MarkerTooltipText.Text = marker.Name;

                    // Position tooltip near mouse
                    double left = currentPos.X + 15;
                    // Offset 15 pixels right and 20 pixels up so the tooltip does not sit under
                    // the pointer.
                    double top = currentPos.Y - 20;

                    Canvas.SetLeft(MarkerTooltip, left);
                    Canvas.SetTop(MarkerTooltip, top);
                }
                else
                {
                    MarkerTooltip.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void MapCanvas_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Right-click for context menu
            Point clickPosition = e.GetPosition(MapCanvas);
            ShowContextMenu(clickPosition);
        }

        /// <summary>
        /// In draw mode, the middle button or Space+left pans unless it grabs an image or text
        /// being placed; a plain left click either runs a fill or starts a stroke. Outside draw
        /// mode, the middle button always pans, and the left button pans except in minimal mode,
        /// where it drags the window.
        /// </summary>
        private async void MapCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_drawMode && !_isMinimalMode)
            {
                if (e.ChangedButton == MouseButton.Middle ||
                    (e.ChangedButton == MouseButton.Left && Keyboard.IsKeyDown(Key.Space)))
                {
                    var panStart = e.GetPosition(MapCanvas);
                    // Grabbing an active placement moves the placement instead of panning the map.
                    if (DrawingOverlay.HasPlacement && DrawingOverlay.BeginPlacementMove(panStart))
                    {
                        MapCanvas.CaptureMouse();
                        e.Handled = true;
                        return;
                    }

                    _isDragging = true;
                    _isMapPanning = true;
                    StopMapAutoCenter();
                    _lastMousePosition = panStart;
                    MapCanvas.CaptureMouse();
                    e.Handled = true;
                }
                else if (e.ChangedButton == MouseButton.Left)
                {
                    var point = e.GetPosition(MapCanvas);

                    if (DrawingOverlay.Tool == DrawingTool.Fill)
                    {
                        // Clicks made while a fill is running are ignored.
                        if (_fillInProgress)
                            return;

                        // Any older token is cancelled and disposed before a new one is made, so
                        // Escape and OnClosed reach the current fill.
                        _fillCancellation?.Cancel();
                        _fillCancellation?.Dispose();
                        _fillCancellation = new CancellationTokenSource();
                        _fillInProgress = true;
                        // The panel is disabled during the fill, so the tool cannot change
                        // mid-fill.
                        DrawingPanel.IsEnabled = false;
                        try
                        {
                            // The callback asks for confirmation when a fill would cover more than
                            // 1,000,000 map pixels and returns the answer to the overlay.
                            await DrawingOverlay.FillAtAsync(point, () => System.Threading.Tasks.Task.FromResult(System.Windows.MessageBox.Show(this,
                                    "This fill affects more than 1,000,000 map pixels. Continue?",
                                    "Large Paint Bucket Fill", System.Windows.MessageBoxButton.YesNo,
                                    System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes), _fillCancellation.Token);
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception ex)
                        {
                            System.Windows.MessageBox.Show(this, "The fill could not be completed: " + ex.Message,
                                "Paint Bucket", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        }
                        finally
                        {
                            _fillInProgress = false;
                            DrawingPanel.IsEnabled = true;
                        }
                        e.Handled = true;
                        return;
                    }

                    // Capturing the mouse keeps stroke input coming even when the pointer leaves
                    // the canvas mid-stroke.
                    if (DrawingOverlay.PointerDown(point, Keyboard.Modifiers))
                    {
                        MapCanvas.CaptureMouse();
                        e.Handled = true;
                    }
                }
                return;
            }

            if (e.ChangedButton == MouseButton.Middle)
            {
                _isDragging = true;
                _isMapPanning = true;
                StopMapAutoCenter();
                _lastMousePosition = e.GetPosition(MapCanvas);
                e.Handled = true;
                MapCanvas.CaptureMouse();
            }
            else if (e.ChangedButton == MouseButton.Left && !_isMinimalMode)
            {
                // Left-click drag for map panning (disabled in minimal mode to use window dragging)
                _isDragging = true;
                _isMapPanning = true;
                StopMapAutoCenter();
                _lastMousePosition = e.GetPosition(MapCanvas);
                MapCanvas.CaptureMouse();
            }
        }

        /// <summary>
        /// Ends strokes, pans and drags. Capture is released on both the window and the canvas
        /// because either may hold it; the window holds it after a fallback minimal-mode drag.
        /// </summary>
        private void MapCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_drawMode) DrawingOverlay.PointerUp();
            _isDragging = false;
            _isMapPanning = false;

            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }

            if (MapCanvas.IsMouseCaptured)
            {
                MapCanvas.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Also requests one last render, so the map settles on the final pan position.
        /// </summary>
        private void MapCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_drawMode) DrawingOverlay.PointerUp();
            _isDragging = false;
            _isMapPanning = false;
            RequestMapPanRender();

            if (MapCanvas.IsMouseCaptured)
            {
                MapCanvas.ReleaseMouseCapture();
            }
        }

        // Window dragging for minimal mode

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Handle double-click to toggle minimal mode (regardless of current mode)
            if (!_drawMode && MapCanvas.IsMouseOver && e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                // Debounce - prevent multiple mode toggles within 500ms
                var now = DateTime.Now;
                // For example, two double-click events 300 ms apart toggle the mode only once.
                if ((now - _lastModeToggle).TotalMilliseconds < 500)
                    return;

                _lastModeToggle = now;
                ToggleMinimalMode();
            }
            // Handle window dragging in minimal mode
            else if (e.ChangedButton == MouseButton.Left && _isMinimalMode)
            {
                try
                {
                    // DragMove hands the move to the system and throws when the left button is not
                    // down; the catch falls back to moving the window from mouse events.
                    this.DragMove();
                }
                catch
                {
                    // Fallback to old method if DragMove fails
                    _isDragging = true;
                    _isMapPanning = false;
                    _lastMousePosition = e.GetPosition(this);
                    this.CaptureMouse();
                }
            }
        }

        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDragging = false;
            _isMapPanning = false;
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Fallback window dragging for minimal mode, active only after DragMove has failed.
        /// </summary>
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && _isDragging && _isMinimalMode)
            {
                // In minimal mode, window dragging is handled here
                Point windowPos = e.GetPosition(this);
                double deltaX = windowPos.X - _lastMousePosition.X;
                double deltaY = windowPos.Y - _lastMousePosition.Y;

                Left += deltaX;
                Top += deltaY;

                // Update last position for next move event
                _lastMousePosition = windowPos;
            }
        }

        /// <summary>
        /// Dragging moves the world with the pointer, so the center moves opposite to the world
        /// delta. The center is clamped to 0–7167 by 0–4095 regardless of the current map's size.
        /// </summary>
        private void PanMapByScreenDelta(double deltaX, double deltaY)
        {
            Vector worldDelta = CoordinateConverter.ScreenDeltaToWorldDelta(deltaX, deltaY, _currentZoom, _isMapTilted);

            _mapCenter.X -= worldDelta.X;
            _mapCenter.Y -= worldDelta.Y;

            _mapCenter.X = Math.Clamp(_mapCenter.X, 0, 7167);
            _mapCenter.Y = Math.Clamp(_mapCenter.Y, 0, 4095);
            RequestMapPanRender();
            UpdateCoordinateDisplays();
        }

        /// <summary>
        /// Coalesces render requests: it marks a render as pending and starts the loop only if the
        /// loop is not already running. Without a renderer, the overlays are only repositioned.
        /// </summary>
        private void RequestMapPanRender()
        {
            if (_mapRenderer == null)
            {
                UpdateMapPosition();
                return;
            }

            _panRenderPending = true;

            if (_panRenderLoopRunning)
                return;

            _panRenderLoopRunning = true;
            _ = RunMapPanRenderLoopAsync();
        }

        /// <summary>
        /// Keeps rendering until no newer request arrived during the last render; for example,
        /// three mouse moves during one render lead to a single further render at the latest
        /// center.
        /// </summary>
        private async Task RunMapPanRenderLoopAsync()
        {
            try
            {
                while (_panRenderPending && _mapRenderer != null)
                {
                    _panRenderPending = false;

                    // The center is copied before the render starts, so later pans set the pending
                    // flag instead of changing a render already in progress.
                    Point rendererCenter = _mapCenter;
                    Task renderTask = _mapRenderer.UpdateViewAsync(_currentZoom, rendererCenter);

                    // Move the overlay coordinate frame while the render is queued.
                    UpdateMapPosition();
                    await renderTask;
                }
            }
            finally
            {
                _panRenderLoopRunning = false;

                // A request still pending when the loop ends, for example after a render threw,
                // starts a fresh loop.
                if (_panRenderPending)
                    RequestMapPanRender();
            }
        }


        /// <summary>
        /// Switches between the full window and a borderless window sized to the map canvas.
        /// Entering saves the previous size to settings and hides the menu, status panels and
        /// corner coordinates while keeping the zoom text; leaving restores them and the saved
        /// size. Afterwards the window is shifted so the map stays at the same place on screen.
        /// </summary>
        private void ToggleMinimalMode()
        {
            // Store current map size before mode change
            double currentMapWidth = MapCanvas.ActualWidth;
            double currentMapHeight = MapCanvas.ActualHeight;

            // Toggle the mode
            _isMinimalMode = !_isMinimalMode;

            // Store the current map canvas position (for compensation)
            Point mapCanvasPoint = MapCanvas.PointToScreen(new Point(0, 0));

            if (_isMinimalMode)
            {
                // Enter minimal mode
                // Save current window state BEFORE entering minimal mode
                _settingsService.Settings.PreMinimalWidth = this.Width;
                _settingsService.Settings.PreMinimalHeight = this.Height;
                _settingsService.Settings.WasInMinimalView = true;
                _settingsService.SaveSettings();

                // Remove borders and UI elements using WPF approach
                this.WindowStyle = WindowStyle.None;
                this.ResizeMode = ResizeMode.NoResize;
                // The window is set to normal state so the explicit size below takes effect.
                this.WindowState = WindowState.Normal;

                // Hide border controls
                MainMenu.Visibility = Visibility.Collapsed;

                // Hide UI elements that might remain
                var clientStatusPanel = FindName("ClientStatusPanel") as System.Windows.Controls.Border;
                var uoamStatusPanel = FindName("UOAMStatusPanel") as System.Windows.Controls.Border;
                var topLeftCoords = FindName("TopLeftCoords") as System.Windows.Controls.TextBlock;
                var regularCoords = FindName("RegularCoords") as System.Windows.Controls.TextBlock;
                var bottomLeftCoords = FindName("BottomLeftCoords") as System.Windows.Controls.TextBlock;

                if (clientStatusPanel != null) clientStatusPanel.Visibility = Visibility.Collapsed;
                if (uoamStatusPanel != null) uoamStatusPanel.Visibility = Visibility.Collapsed;
                if (topLeftCoords != null) topLeftCoords.Visibility = Visibility.Collapsed;
                if (regularCoords != null) regularCoords.Visibility = Visibility.Visible; // Show zoom in minimal mode
                if (bottomLeftCoords != null) bottomLeftCoords.Visibility = Visibility.Collapsed;

                // Set window to exactly match map canvas size
                this.Width = currentMapWidth;
                // Uses sizes captured before the mode change, because the canvas grows once the
                // menu collapses.
                this.Height = currentMapHeight;

                // Remove window borders and padding
                this.BorderThickness = new Thickness(0);
                this.Padding = new Thickness(0);
            }
            else
            {
                // Exit minimal mode - restore to regular windowed mode
                this.WindowStyle = WindowStyle.SingleBorderWindow;
                this.ResizeMode = System.Windows.ResizeMode.CanResize;

                // Restore UI elements
                MainMenu.Visibility = Visibility.Visible;

                // Show UI elements that were hidden
                var clientStatusPanel = FindName("ClientStatusPanel") as System.Windows.Controls.Border;
                var uoamStatusPanel = FindName("UOAMStatusPanel") as System.Windows.Controls.Border;
                var topLeftCoords = FindName("TopLeftCoords") as System.Windows.Controls.TextBlock;
                var regularCoords = FindName("RegularCoords") as System.Windows.Controls.TextBlock;
                var bottomLeftCoords = FindName("BottomLeftCoords") as System.Windows.Controls.TextBlock;

                if (clientStatusPanel != null) clientStatusPanel.Visibility = Visibility.Visible;
                if (uoamStatusPanel != null) uoamStatusPanel.Visibility = Visibility.Visible;
                if (topLeftCoords != null) topLeftCoords.Visibility = Visibility.Visible;
                if (regularCoords != null) regularCoords.Visibility = Visibility.Visible;
                if (bottomLeftCoords != null) bottomLeftCoords.Visibility = Visibility.Visible;

                // Restore window to pre-minimal state (was stored BEFORE entering minimal mode)
                this.Width = _settingsService.Settings.PreMinimalWidth;
                this.Height = _settingsService.Settings.PreMinimalHeight;
                _settingsService.Settings.WasInMinimalView = false;
                _settingsService.SaveSettings();

                // Restore window borders and padding
                this.BorderThickness = new Thickness(1);
                this.Padding = new Thickness(0);
            }

            // Compensate for any remaining position shifts after border changes
            var dpi = VisualTreeHelper.GetDpi(this);
            // Measured at Loaded priority, after layout has applied the new style. PointToScreen
            // returns device pixels, so the drift is divided by the DPI scale before the window
            // moves; for example, a 30-pixel shift at 150% moves it 20 units.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                var newMapCanvasPoint = MapCanvas.PointToScreen(new Point(0, 0));
                var deltaX = (newMapCanvasPoint.X - mapCanvasPoint.X) / dpi.DpiScaleX;
                var deltaY = (newMapCanvasPoint.Y - mapCanvasPoint.Y) / dpi.DpiScaleY;

                // Only compensate if there's significant drift
                if (Math.Abs(deltaX) > 0.01 || Math.Abs(deltaY) > 0.01)
                {
                    this.Left -= deltaX;
                    this.Top -= deltaY;
                }
            });
        }

        /// <summary>
        /// Fire-and-forget form for event handlers; SetZoomAsync does the same work for callers
        /// that must wait. After rendering, the zoom is read back from the renderer, so the
        /// renderer's value is the one kept.
        /// </summary>
        private async void SetZoom(double zoom)
        {
            if (_mapRenderer != null)
            {
                await _mapRenderer.UpdateViewAsync(zoom, _mapCenter);
                _currentZoom = _mapRenderer.CurrentZoom;
            }
            else
            {
                _currentZoom = zoom;
            }

            // No canvas scaling - bitmap is pre-rendered at correct zoom
            MapCanvas.LayoutTransform = null;

            UpdateCoordinateDisplays();
            UpdateMapPosition();
            UpdateMarkerView();
        }

        /// <summary>
        /// Awaitable twin of SetZoom, used where later steps must see the new zoom.
        /// </summary>
        private async Task SetZoomAsync(double zoom)
        {
            if (_mapRenderer != null)
            {
                await _mapRenderer.UpdateViewAsync(zoom, _mapCenter);
                _currentZoom = _mapRenderer.CurrentZoom;
            }
            else
            {
                _currentZoom = zoom;
            }

            // No canvas scaling - bitmap is pre-rendered at correct zoom
            MapCanvas.LayoutTransform = null;

            UpdateCoordinateDisplays();
            UpdateMapPosition();
            UpdateMarkerView();
        }

        /// <summary>
        /// The central move used by tracking, following, links and navigation. Coordinates are
        /// clamped to 0–7167 by 0–4095, so (8000, -5) becomes (7167, 0). As an async void method it
        /// returns to callers at the render await, and the overlays move only after the render
        /// finishes.
        /// </summary>
        private async void CenterMapOnPosition(double x, double y)
        {
            // Validate coordinates to prevent out-of-bounds positions
            x = Math.Max(0, Math.Min(7167, x)); // Assuming 7168 is max map width
            y = Math.Max(0, Math.Min(4095, y)); // Assuming 4096 is max map height

            // Set center to player position
            _mapCenter.X = x;
            _mapCenter.Y = y;

            // Update mouse coordinates immediately after center change
            UpdateMouseCoordinates(_lastMousePosition);

            // Update coordinate displays
            UpdateCoordinateDisplays();

            // Re-render map at new center position
            if (_mapRenderer != null)
            {
                await _mapRenderer.UpdateViewAsync(_currentZoom, _mapCenter);
                _currentZoom = _mapRenderer.CurrentZoom;
            }

            // Update player cursor position
            UpdateMapPosition();
            UpdateMarkerView();
        }

        /// <summary>
        /// Re-projects everything drawn over the bitmap: the player cursor at the canvas center,
        /// the drawing overlay, linked players when connected, and markers. The overlays use the
        /// renderer's center rather than _mapCenter so they line up with the bitmap actually shown
        /// while a pan render is pending.
        /// </summary>
        private void UpdateMapPosition()
        {
            // Calculate map canvas size
            double mapWidth = MapCanvas.ActualWidth;
            double mapHeight = MapCanvas.ActualHeight;

            // Keep map cursor at center (player is always at center when tracking)
            Canvas.SetLeft(MapCursor, (mapWidth / 2) - (MapCursor.Width / 2));
            Canvas.SetTop(MapCursor, (mapHeight / 2) - (MapCursor.Height / 2));

            var geometryCenter = _mapRenderer?.CurrentCenter ?? _mapCenter;

            DrawingOverlay?.UpdateView(geometryCenter, _currentZoom, _isMapTilted);

            if (_playerOverlay != null && _uoamClient != null && _uoamClient.IsConnected)
            {
                var playerCenter = _mapRenderer?.CurrentCenter ?? _mapCenter;
                _playerOverlay.UpdatePlayers(_uoamClient.Players, playerCenter, _currentZoom, _isMapTilted, MapCanvas.ActualWidth, MapCanvas.ActualHeight);
            }

            UpdateMarkerView();
        }

        /// <summary>
        /// Re-projects markers only; RefreshMarkers is what loads the marker data itself.
        /// </summary>
        private void UpdateMarkerView()
        {
            if (MarkerOverlay == null) return;

            var center = _mapRenderer?.CurrentCenter ?? _mapCenter;
            bool showIcons = _settingsService?.Settings?.ShowIcons ?? true;

            MarkerOverlay.UpdateView(center.X, center.Y, _currentZoom, _isMapTilted, _showLabels, MapCanvas.ActualWidth, MapCanvas.ActualHeight, _showGrid);
        }

        /// <summary>
        /// Refreshes every view readout from _mapCenter; the bottom-left text shows the center only
        /// while cursor coordinates are turned off.
        /// </summary>
        private void UpdateCoordinateDisplays()
        {
            // Update top-left coordinates (R format like RunUO)
            var rFormat = ConvertToRFormat(_mapCenter.X, _mapCenter.Y);
            TopLeftCoords.Text = rFormat;

            // Update regular coordinates (X:Y format)
            RegularCoords.Text = $"X: {_mapCenter.X:F0}, Y: {_mapCenter.Y:F0}";

            // Update zoom display (and refresh the Default menu label with the current zoom)
            UpdateZoomDisplay();

            // Update bottom-left coordinates
            // (only when mouse coordinates are disabled - otherwise it shows cursor position)
            if (!_showMouseCoordinates)
            {
                BottomLeftCoords.Text = $"{_mapCenter.X:F0},{_mapCenter.Y:F0}";
            }
        }

        /// <summary>
        /// Update zoom display
        /// </summary>
        private void UpdateZoomDisplay()
        {
            // Zoom text (format: 8x, 4x, 2x, 1x, 1/2x, 1/4x, 1/8x)
            ZoomText.Text = "Zoom: " + FormatZoomLevel(_currentZoom);

            // Keep the Default zoom menu label in sync
            UpdateDefaultZoomMenuLabel();
        }

        /// <summary>
        /// Formats a zoom value as the short label used in the UI (8x, 1/4x, etc.)
        /// </summary>
        private static string FormatZoomLevel(double zoom)
        {
            // Standard levels within 0.001 print exactly, for example 0.25 as "1/4x" and 2 as
            // "2x". Other values print with up to two decimals, for example 1.5625 as "1.56x" and
            // 0.8 as "1/1.25x".
            var supported = new[] { 0.125, 0.25, 0.5, 1.0, 2.0, 4.0, 8.0, 16.0 };
            foreach (var s in supported)
            {
                if (Math.Abs(zoom - s) < 0.001)
                    return s >= 1.0
                        ? s.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "x"
                        : "1/" + (1.0 / s).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "x";
            }

            // Custom/odd zoom value
            return zoom >= 1.0
                ? zoom.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x"
                : "1/" + (1.0 / zoom).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x";
        }

        /// <summary>
        /// Update mouse coordinate display
        /// </summary>
        private void UpdateMouseCoordinates(Point mousePos)
        {
            // Convert screen position to world coordinates
            var worldCoords = CoordinateConverter.GetMouseWorldCoordinates(mousePos, _mapCenter, _currentZoom,
                _isMapTilted, MapCanvas.ActualWidth, MapCanvas.ActualHeight);

            // Display flat X,Y coordinates (same as classic UO map, no isometric conversion)
            BottomLeftCoords.Text = $"{worldCoords.X:F0},{worldCoords.Y:F0}";
        }

        /// <summary>
        /// Convert world coordinates to R-format (like RunUO)
        /// </summary>
        private string ConvertToRFormat(double x, double y)
        {
            // Detect if we're in Ilshenar or Trammel/Felucca
            bool isIlshenar = (x >= 5119 && x <= 6143) && (y >= 2302 && y <= 4095);
            
            // Map center offset (where 0° N, 0° W is)
            int centerY = isIlshenar ? 3112 : 1624;
            // Points inside the box 5119–6143 by 2302–4095 use the second origin and the "(LL)"
            // label; all other points use the Britain origin and "(B)".
            int centerX = isIlshenar ? 5936 : 1323;
            
            // Map dimensions in world coordinates
            int mapHeight = 4096; // Height for latitude calculations
            int mapWidth = 5120;  // Width for longitude calculations

            // Convert to latitude and longitude (for RunUO display)
            double longitude = ((x - centerX) * 360.0) / mapWidth;
            // One full 360-degree turn spans 5120 units east-west and 4096 north-south; for
            // example, x 1835 against the Britain origin gives (1835−1323)×360/5120 = 36 degrees
            // east.
            double latitude = ((y - centerY) * 360.0) / mapHeight;

            // For display purposes, show as RunUO-style coordinates
            // Past 180 degrees east a place is read as west of the origin.
            if (longitude > 180) longitude -= 360;

            // Convert to degrees, minutes, seconds format
            int lonDegrees = (int)Math.Abs(longitude);
            // Minutes are the truncated fraction times 60, so 36.5 degrees gives 36 degrees 30
            // minutes. The origin itself reads 0o 0'S 0o 0'E (B).
            int lonMinutes = (int)((Math.Abs(longitude) - lonDegrees) * 60);
            int latDegrees = (int)Math.Abs(latitude);
            int latMinutes = (int)((Math.Abs(latitude) - latDegrees) * 60);

            // Determine direction (East/West for longitude, North/South for latitude)
            char lonDirection = longitude >= 0 ? 'E' : 'W';
            // A positive latitude means a larger Y and reads as south; a smaller Y reads as north.
            char latDirection = latitude >= 0 ? 'S' : 'N';
            
            // Indicate map layer
            string mapLabel = isIlshenar ? "(LL)" : "(B)";
            
            // Format: 55° 52'N 4° 25'W (B)
            return $"{latDegrees}o {latMinutes}'{latDirection} {lonDegrees}o {lonMinutes}'{lonDirection} {mapLabel}";
        }

        /// <summary>
        /// Show context menu at the specified position
        /// </summary>

        private void ShowContextMenu(Point position)
        {
            // Create a custom context menu to match classic UO style
            ContextMenu contextMenu = new ContextMenu();

            // Force white background and black text, with a green highlight on hover
            var menuItemStyle = new System.Windows.Style(typeof(System.Windows.Controls.MenuItem));
            // A fresh menu is built on every right click, so each entry captures the click's world
            // position and the player or marker under it at that moment.
            menuItemStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, new SolidColorBrush(Colors.White)));
            menuItemStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, new SolidColorBrush(Colors.Black)));

            // The hover handlers set brushes on the item directly, giving a green highlight on
            // enter and white again on leave.
            menuItemStyle.Setters.Add(new System.Windows.EventSetter(System.Windows.Controls.MenuItem.MouseEnterEvent, new MouseEventHandler((s, e) =>
            {
                if (s is MenuItem mi)
                {
                    mi.Background = new SolidColorBrush(Color.FromArgb(255, 0, 255, 0));
                    mi.Foreground = new SolidColorBrush(Colors.Black);
                }
            })));
            menuItemStyle.Setters.Add(new System.Windows.EventSetter(System.Windows.Controls.MenuItem.MouseLeaveEvent, new MouseEventHandler((s, e) =>
            {
                if (s is MenuItem mi)
                {
                    mi.Background = new SolidColorBrush(Colors.White);
                    mi.Foreground = new SolidColorBrush(Colors.Black);
                }
            })));
            
            contextMenu.Resources.Add(typeof(System.Windows.Controls.MenuItem), menuItemStyle);
            contextMenu.Background = new SolidColorBrush(Colors.White);

            // Check if we right-clicked on a player - hit test for clickable player markers
            UOAMPlayer? clickedPlayer = null;
            // Hits are visited from the top down. For each hit, the element and its ancestors are
            // searched for a string Tag that names a player in the server's list, and the first
            // match wins.
            VisualTreeHelper.HitTest(MapCanvas, null, result =>
            {
                // Walk up the visual tree to find the player marker
                var current = result.VisualHit as System.Windows.FrameworkElement;
                while (current != null && clickedPlayer == null)
                {
                    if (current.Tag is string playerKey && _uoamClient != null && _uoamClient.Players.TryGetValue(playerKey, out var player))
                    {
                        clickedPlayer = player;
                        break;
                    }
                    // If no Tag found, check parent (for child elements inside the marker Canvas)
                    current = VisualTreeHelper.GetParent(current) as System.Windows.FrameworkElement;
                }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(position));

            // Add player-specific options first if we clicked on a player
            if (clickedPlayer != null)
            {
                // Player header
                var playerHeader = new MenuItem();
                playerHeader.Header = $"Player: {clickedPlayer.Name}";
                playerHeader.IsEnabled = false; // This header isn't clickable
                playerHeader.FontWeight = FontWeights.Bold;
                contextMenu.Items.Add(playerHeader);

                var whoIsItem = new MenuItem();
                whoIsItem.Header = "Who Is This?";
                whoIsItem.Click += (s, e) =>
                {
                    System.Windows.MessageBox.Show($"Player: {clickedPlayer.Name}\nSerial: {clickedPlayer.Serial}\nPosition: {clickedPlayer.X}, {clickedPlayer.Y}", "Player Info");
                };
                contextMenu.Items.Add(whoIsItem);

                // Add admin options if we are the owner
                if (_uoamClient != null && _uoamClient.IsOwner)
                {
                    // Kick, ban and ownership transfer appear only when this client owns the
                    // server session; each sends the player's name and serial.
                    contextMenu.Items.Add(new Separator());

                    var kickItem = new MenuItem();
                    kickItem.Header = "Kick";
                    kickItem.Click += (s, e) => {
                        _uoamClient.SendKick(clickedPlayer.Name, clickedPlayer.Serial);
                    };
                    contextMenu.Items.Add(kickItem);

                    var banItem = new MenuItem();
                    banItem.Header = "Ban";
                    banItem.Click += (s, e) => {
                        _uoamClient.SendBan(clickedPlayer.Name, clickedPlayer.Serial);
                    };
                    contextMenu.Items.Add(banItem);

                    var transferItem = new MenuItem();
                    transferItem.Header = "Set Owner";
                    transferItem.Click += (s, e) => {
                        // Only the ownership transfer asks for confirmation.
                        if (System.Windows.MessageBox.Show($"Are you sure you want to transfer ownership to {clickedPlayer.Name}?", "Transfer Ownership", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
                        {
                            _uoamClient.SendTransferOwnership(clickedPlayer.Name, clickedPlayer.Serial);
                        }
                    };
                    contextMenu.Items.Add(transferItem);
                }

                contextMenu.Items.Add(new Separator());
            }

            // Convert position to world coordinates for both link and drop marker options
            var worldCoords = CoordinateConverter.GetMouseWorldCoordinates(position, _mapCenter, _currentZoom, _isMapTilted, MapCanvas.ActualWidth, MapCanvas.ActualHeight);
            // The click's world position is computed once and shared by the link and marker
            // entries.
            var worldX = worldCoords.X;
            var worldY = worldCoords.Y;

            // Add Copy Location Link option
            var copyLinkItem = new MenuItem();
            copyLinkItem.Header = "Copy Location Link (uoam://)";
            copyLinkItem.Style = (Style)FindResource("ContextMenuItemStyle");
            copyLinkItem.Click += (s, args) =>
            {
                // Rounded to whole tiles, using the same go host and x and y values that
                // TryParseDeepLinkCoordinates reads.
                var uri = $"uoam://go?x={worldX:F0}&y={worldY:F0}";
                try
                {
                    System.Windows.Clipboard.SetText(uri);
                    Console.WriteLine("Copied link to clipboard: " + uri);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Failed to copy link: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            contextMenu.Items.Add(copyLinkItem);

            // Add separator
            contextMenu.Items.Add(new Separator());

            var dropMarkerItem = new MenuItem();
            dropMarkerItem.Header = "Drop Marker Here";
            // Apply consistent styling
            dropMarkerItem.Style = (Style)FindResource("ContextMenuItemStyle");
            dropMarkerItem.Click += (s, args) =>
            {
                DropMarkerAt(worldX, worldY);
            };
            contextMenu.Items.Add(dropMarkerItem);

            // Add separator
            contextMenu.Items.Add(new Separator());

            // Add Move Cursor Here option
            var moveCursorItem = new MenuItem();
            moveCursorItem.Header = "Move Cursor Here";
            moveCursorItem.Click += (s, e) => MoveCursorToPosition(position);
            contextMenu.Items.Add(moveCursorItem);

            // Add separator
            contextMenu.Items.Add(new Separator());

            // Add Map (submenu)
            var mapMenu = new MenuItem();
            mapMenu.Header = "Map";

            var tiltMapItem = new MenuItem();
            tiltMapItem.Header = "Tilt Map";
            tiltMapItem.InputGestureText = "Ctrl+T";  // Match XAML menu
            tiltMapItem.IsCheckable = true;
            tiltMapItem.IsChecked = _isMapTilted;   // Match XAML menu
            // Passes its own item as sender, since TiltMap_Click reads the check state from the
            // sender.
            tiltMapItem.Click += (s, e) => TiltMap_Click(tiltMapItem, e);
            mapMenu.Items.Add(tiltMapItem);

            var showIconsItem = new MenuItem();
            showIconsItem.Header = "Show Icons";
            showIconsItem.InputGestureText = "Ctrl+I";
            showIconsItem.IsCheckable = true;
            showIconsItem.IsChecked = ShowIconsMenuItem.IsChecked;   // Match XAML menu
            // Copies the check onto the main menu item first, since ShowIcons_Click reads it from
            // there.
            showIconsItem.Click += (s, e) => { ShowIconsMenuItem.IsChecked = showIconsItem.IsChecked; ShowIcons_Click(s, e); };
            mapMenu.Items.Add(showIconsItem);

            contextMenu.Items.Add(mapMenu);

            // Add separator
            contextMenu.Items.Add(new Separator());

            // Add Track Player option
            var trackPlayerItem = new MenuItem();
            trackPlayerItem.Header = "Track Player Position";
            trackPlayerItem.InputGestureText = "Ctrl+F";  // Match XAML menu
            trackPlayerItem.IsCheckable = true;
            trackPlayerItem.IsChecked = _trackPlayer;     // Match XAML menu
            // TrackPlayer_Click reads the new check state from this context menu item.
            trackPlayerItem.Click += (s, e) => TrackPlayer_Click(s, e);
            contextMenu.Items.Add(trackPlayerItem);

            // Add GoToLocation
            var goToLocationItem = new MenuItem();
            goToLocationItem.Header = "Go To Location...";
            goToLocationItem.InputGestureText = "Ctrl+G";
            goToLocationItem.Click += (s, e) => {
                GoToLocation_Click(s, e);
            };
            contextMenu.Items.Add(goToLocationItem);

            // Edit/Delete marker when right-clicking a marker
            MapMarker? clickedMarker = MarkerOverlay?.GetMarkerAt(position);
            if (clickedMarker != null)
            {
                contextMenu.Items.Add(new Separator());

                var editMarkerItem = new MenuItem();
                editMarkerItem.Header = $"Edit Marker: {clickedMarker.Name}";
                editMarkerItem.Click += (s, e) => {
                    if (_markerService != null)
                    {
                        // A closed window cannot be shown again, so a manager window that is no
                        // longer loaded is replaced.
                        if (_markerManagerWindow == null || !_markerManagerWindow.IsLoaded)
                        {
                            _markerManagerWindow = new MarkerManagerWindow(_markerService);
                            _markerManagerWindow.GoToMarkerRequested += (sender, coords) =>
                            {
                                StopMapAutoCenter();
                                CenterMapOnPosition(coords.X, coords.Y);
                            };
                        }

                        _markerManagerWindow.SelectMarker(clickedMarker);
                        ConfigureOwnedWindow(_markerManagerWindow);
                        _markerManagerWindow.Show();
                        _markerManagerWindow.Focus();
                    }
                };
                contextMenu.Items.Add(editMarkerItem);

                var deleteMarkerItem = new MenuItem();
                deleteMarkerItem.Header = $"Delete Marker: {clickedMarker.Name}";
                deleteMarkerItem.Click += (s, e) => {
                    if (_markerService != null && System.Windows.MessageBox.Show($"Delete marker '{clickedMarker.Name}'?", "Confirm Delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        _markerService.RemoveMarker(clickedMarker);
                        RefreshMarkers();
                    }
                };
                contextMenu.Items.Add(deleteMarkerItem);
            }

            // Open the popup at the mouse position
            contextMenu.PlacementTarget = MapCanvas;
            // MousePoint opens the menu at the current pointer position rather than at the
            // position passed in.
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            // While the main window is topmost, the popup is raised after it opens so it stays in
            // front.
            if (Topmost)
                contextMenu.Opened += (_, _) => ElevatePopupTopmost(contextMenu);
            
            // Show the context menu
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Move cursor to the specified position and update player position
        /// </summary>
        private void MoveCursorToPosition(Point canvasPosition)
        {
            // Get map canvas center
            double canvasWidth = MapCanvas.ActualWidth;
            // Converts a canvas point to world coordinates by hand and centers the view there. At
            // zoom 2 on an 800 by 600 canvas, a click at (500, 300) gives deltas (50, 0): in the
            // flat view that is the center plus 50 in X; in the tilted view it is plus 50 in X and
            // minus 50 in Y.
            double canvasHeight = MapCanvas.ActualHeight;

            // World center (player location)
            double centerX = _mapCenter.X;
            double centerY = _mapCenter.Y;

            // Convert canvas pixel position back to world coordinates
            // Inverse formula: delta = canvasPos - (canvasSize / 2)
            //                  world = center + (delta / zoom)
            double deltaX = (canvasPosition.X - (canvasWidth / 2)) / _currentZoom;
            double deltaY = (canvasPosition.Y - (canvasHeight / 2)) / _currentZoom;

            // Apply inverse isometric projection if tilted
            double worldX, worldY;

            if (_isMapTilted)
            {
                // The inverse of the tilted projection, matching NavigateMap's rotation of screen
                // steps.
                worldX = centerX + (deltaX + deltaY);
                worldY = centerY + (deltaY - deltaX);
            }
            else
            {
                // Flat mode: direct conversion
                worldX = centerX + deltaX;
                worldY = centerY + deltaY;
            }

            Console.WriteLine($"Move cursor - Canvas: ({canvasPosition.X:F1}, {canvasPosition.Y:F1}) -> World: ({worldX:F1}, {worldY:F1})");

            // Move player and recenter map
            StopMapAutoCenter();
            CenterMapOnPosition(worldX, worldY);

            // Move the cursor visually
            Canvas.SetLeft(MapCursor, canvasPosition.X - (MapCursor.Width / 2));
            Canvas.SetTop(MapCursor, canvasPosition.Y - (MapCursor.Height / 2));
        }

        /// <summary>
        /// Remove player marker from map
        /// </summary>
        private void RemovePlayerMarkerFromMap(string playerName)
        {
            // Removes the marker from both the canvas and the dictionary; an unknown name does
            // nothing.
            if (_playerMarkers.ContainsKey(playerName))
            {
                MapCanvas.Children.Remove(_playerMarkers[playerName]);
                _playerMarkers.Remove(playerName);
                Console.WriteLine($"Removed player marker for {playerName}");
            }
        }

        /// <summary>
        /// Update status bar message
        /// </summary>
        private void UpdateStatusBar(string message)
        {
            Console.WriteLine($"Status: {message}");
        }

        // Implementation methods
        private void CopySettingsToClipboard()
        {
            try
            {
                // Copies the data path and client settings as plain text; connection details such
                // as the password are not included.
                System.Windows.Clipboard.SetText($"UOAM Settings:\n" +
                                   $"UO Data Path: {_settingsService.Settings.UODataPath}\n" +
                                   $"Auto-Detect: {_settingsService.Settings.AutoDetectUOPath}\n" +
                                   $"Remember Path: {_settingsService.Settings.RememberLastPath}\n" +
                                   $"Last Client: {_settingsService.Settings.LastSelectedClient}");
                System.Windows.MessageBox.Show("Settings copied to clipboard", "Settings", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error copying settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Manually calibrate map coordinates with server center
        /// </summary>
        private void CalibrateMapCoordinates()
        {
            // Reset the map to center on Britain coordinates
            _mapCenter.X = 1323;  // Britain center
            // Returns the view to the fixed center the window starts with.
            _mapCenter.Y = 1624;  // Britain center

            // Center the view on Britain
            CenterMapOnPosition(_mapCenter.X, _mapCenter.Y);

            // Update displays
            UpdateCoordinateDisplays();

            System.Windows.MessageBox.Show("Map calibrated to Britain center", "Calibration", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Cleanup resources when window is closed
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Cancels a running fill before the services go away, then disposes the services, with
            // the renderer disposed before the loader it was built on.
            _fillCancellation?.Cancel();
            _fillCancellation?.Dispose();
            _drawingService?.Dispose();
            _positionTrackingService?.Dispose();
            _uoamClient?.Dispose();
            _mapRenderer?.Dispose();
            _mapLoader?.Dispose();
            base.OnClosed(e);
        }

        private void MapCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Recalculate visible region and re-render when map canvas size changes
            if (_mapRenderer != null && e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                // Resize the MapRenderService to match new canvas dimensions
                _mapRenderer.Resize((int)e.NewSize.Width, (int)e.NewSize.Height);

                // Update canvas background to use the resized map bitmap.
                if (_mapRenderer.MapBitmap != null)
                {
                    // MapBitmap is read again after Resize and wrapped in a new brush, so the
                    // background follows whatever bitmap the renderer now holds. Zero sizes during
                    // layout are skipped by the check above.
                    MapCanvas.Background = new ImageBrush(_mapRenderer.MapBitmap)
                    {
                        Stretch = Stretch.Fill,
                        AlignmentX = AlignmentX.Left,
                        AlignmentY = AlignmentY.Top
                    };
                }

                UpdateCoordinateDisplays();
                UpdateMapPosition();
                UpdateMarkerView();
            }
        }

        private void PlayerList_Click(object sender, RoutedEventArgs e)
        {
            // A new list window opens on each request, and its go-to action starts following the
            // chosen player.
            if (_uoamClient != null && _uoamClient.IsConnected)
            {
                var playerListWindow = new PlayerListWindow(_uoamClient);
                playerListWindow.GoToPlayerRequested += (_, args) =>
                {
                    StartFollowingPlayer(args.Name, args.X, args.Y);
                };
                ConfigureOwnedWindow(playerListWindow);
                playerListWindow.Show();
            }
            else
            {
                System.Windows.MessageBox.Show("Please connect to a UOAM server first.", "Not Connected", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void ChatRoom_Click(object sender, RoutedEventArgs e)
        {
            // Let chat work even if not connected, but show the window. Closing only hides it, so
            // the same window, with its history, is shown again.
            if (_chatWindow == null)
            {
                _chatWindow = new ChatWindow(_uoamClient);
                ConfigureOwnedWindow(_chatWindow);
            }
            _chatWindow.Show();
            _chatWindow.Focus();
        }

        private void BanList_Click(object sender, RoutedEventArgs e)
        {
            if (_uoamClient != null && _uoamClient.IsConnected)
            {
                var banListWindow = new BanListWindow(_uoamClient);
                ConfigureOwnedWindow(banListWindow);
                banListWindow.Show();
            }
            else
            {
                System.Windows.MessageBox.Show("Please connect to a UOAM server first.", "Not Connected", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OnMarkerCategoryUpdated(object? sender, MarkerCategory category)
        {
            // Refresh markers when a category changes
            RefreshMarkers();
        }

        /// <summary>
        /// Force refresh of markers
        /// </summary>
        public void RefreshMarkers()
        {
            // Reloads marker data into the overlay and redraws it. Hiding icons passes an empty
            // category list, so no markers are drawn at all. The first call that finds categories
            // also fits the view to them, once.
            if (_markerService != null && _markerRenderer != null && MarkerOverlay != null)
            {
                var categories = _markerService.GetCategories();

                // Get cached bitmaps from the marker renderer
                var iconCache = _markerRenderer.IconCache;

                // Auto-center on first load if markers exist
                if (_firstMarkerLoad && categories.Any())
                {
                    AutoCenterMapOnMarkers(categories);
                    _firstMarkerLoad = false;
                }

                // Update marker data in the overlay (includes marker types for scaling/tilt)
                var markerTypes = _markerRenderer.GetMarkerTypes();
                var showIcons = _settingsService?.Settings?.ShowIcons ?? true;
                MarkerOverlay.SetMarkerData(showIcons ? categories : new List<MarkerCategory>(), iconCache, markerTypes);

                // Update marker rendering with current map position and zoom
                // Use the offset center so markers align with the rendered map bitmap
                var center = _mapRenderer?.CurrentCenter ?? _mapCenter;
                MarkerOverlay.UpdateView(center.X, center.Y, _currentZoom, _isMapTilted, _showLabels, MapCanvas.ActualWidth, MapCanvas.ActualHeight, _showGrid);
            }
        }

        /// <summary>
        /// Automatically center the map on the location of all markers with reasonable zoom
        /// </summary>
        private void AutoCenterMapOnMarkers(List<MarkerCategory> categories)
        {
            // Fits the view to the bounding box of markers in enabled categories, padded by 20%
            // and capped at 2x. On an 800 by 600 canvas, markers spanning X 1000–1500 and Y
            // 1000–1200 pad to 600 by 240, giving zooms of 1.33 and 2.5, so the result is 1.33 at
            // center (1250, 1100). A single marker has zero extent, which gives an infinite fit
            // zoom and so the 2x cap.
            if (!categories.Any()) return;

            // Calculate bounding box of all markers
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            int markerCount = 0;

            foreach (var category in categories)
            {
                if (!category.IsEnabled || category.Markers == null) continue;

                foreach (var marker in category.Markers)
                {
                    minX = Math.Min(minX, marker.X);
                    minY = Math.Min(minY, marker.Y);
                    maxX = Math.Max(maxX, marker.X);
                    maxY = Math.Max(maxY, marker.Y);
                    markerCount++;
                }
            }

            if (markerCount == 0) return;

            // Calculate center
            double centerX = (minX + maxX) / 2;
            double centerY = (minY + maxY) / 2;

            // Calculate required zoom to fit all markers in view
            double mapWidth = maxX - minX;
            double mapHeight = maxY - minY;

            // Add some padding (20% extra space)
            mapWidth *= 1.2;
            mapHeight *= 1.2;

            // Calculate zoom based on current canvas size
            double zoomForWidth = MapCanvas.ActualWidth / mapWidth;
            double zoomForHeight = MapCanvas.ActualHeight / mapHeight;

            // Use the smaller zoom to ensure all markers fit, capped at 2x
            double calculatedZoom = Math.Min(Math.Min(zoomForWidth, zoomForHeight), 2.0);

            // Apply zoom and center
            CenterMapOnPosition(centerX, centerY);

            // Set zoom using the renderer/settings directly
            if (_mapRenderer != null)
            {
                // Started without waiting. The view was just centered at the old zoom, and this
                // second render applies the fitted zoom.
                _ = _mapRenderer.UpdateViewAsync(calculatedZoom, _mapCenter);
            }
            _currentZoom = calculatedZoom;

            UpdateCoordinateDisplays();
        }

        /// <summary>
        /// Show all marker names
        /// </summary>
        private void ToggleShowLabels_Click(object sender, RoutedEventArgs e)
        {
            _showLabels = true;
            ShowLabelsMenuItem.IsChecked = true;
            HideLabelsMenuItem.IsChecked = false;
            SaveUISettings();
            RefreshMarkers(); // Apply changes
        }

        /// <summary>
        /// Hide all marker names
        /// </summary>
        private void ToggleHideLabels_Click(object sender, RoutedEventArgs e)
        {
            _showLabels = false;
            ShowLabelsMenuItem.IsChecked = false;
            HideLabelsMenuItem.IsChecked = true;
            SaveUISettings();
            RefreshMarkers(); // Apply changes
        }

        /// <summary>
        /// Markers are hidden through the same ShowIcons setting, so this shares its state with the
        /// Show Icons menu item.
        /// </summary>
        private void ShowAllMarkers_Click(object sender, RoutedEventArgs e)
        {
            ShowIconsMenuItem.IsChecked = true;
            _settingsService.Settings.ShowIcons = true;
            SaveUISettings();
            RefreshMarkers();
        }

        private void HideAllMarkers_Click(object sender, RoutedEventArgs e)
        {
            ShowIconsMenuItem.IsChecked = false;
            _settingsService.Settings.ShowIcons = false;
            SaveUISettings();
            RefreshMarkers();
        }

        private void ToggleShowMyName_Click(object sender, RoutedEventArgs e)
        {
            if (_settingsService != null)
            {
                _settingsService.Settings.ShowMyName = ShowMyNameMenuItem.IsChecked;
                _settingsService.SaveSettings();
                RefreshMarkers(); // Refresh the map to show/hide the name
            }
        }

        private HouseIconEditorWindow? _houseIconEditorWindow;

        private void HouseIconEditor_Click(object sender, RoutedEventArgs e)
        {
            // The editor is recreated when it was never created or has been closed. When the icon
            // set changes, the new set is loaded into the editor's static state and the marker
            // renderer before the markers are redrawn.
            if (_houseIconEditorWindow == null || !_houseIconEditorWindow.IsLoaded)
            {
                _houseIconEditorWindow = new HouseIconEditorWindow(_settingsService);
                _houseIconEditorWindow.SettingsChanged += (s, args) =>
                {
                    RefreshMarkers();
                };
                _houseIconEditorWindow.IconSetChanged += (s, args) =>
                {
                    var iconSet = HouseIconSetService.GetActiveSet(_settingsService);
                    HouseIconEditorWindow.InitializeForSet(iconSet);
                    _markerRenderer?.ReloadHouseIconSet(iconSet);
                    RefreshMarkers();
                };
            }

            ConfigureOwnedWindow(_houseIconEditorWindow);
            _houseIconEditorWindow.Show();
            _houseIconEditorWindow.Focus();
        }

        private void HouseDetectionSettings_Click(object sender, RoutedEventArgs e)
        {
            var window = new HouseDetectionSettingsWindow(_settingsService);
            ConfigureOwnedWindow(window);
            // Auto-record needs the client connection, so tracking starts once it is turned on.
            if (window.ShowDialog() == true)
                EnsureClientTracking();
        }


        private FlatViewTransformEditorWindow? _flatViewTransformEditorWindow;

        /// <summary>
        /// The editor receives the marker types known now, plus a callback that redraws markers
        /// after each change.
        /// </summary>
        private void FlatViewTransformEditor_Click(object sender, RoutedEventArgs e)
        {
            if (_flatViewTransformEditorWindow == null || !_flatViewTransformEditorWindow.IsLoaded)
            {
                var types = _markerRenderer?.GetMarkerTypes() ?? new Dictionary<string, UOAMClient.Models.MarkerType>();
                _flatViewTransformEditorWindow = new FlatViewTransformEditorWindow(types, () => RefreshMarkers());
            }

            ConfigureOwnedWindow(_flatViewTransformEditorWindow);
            _flatViewTransformEditorWindow.Show();
            _flatViewTransformEditorWindow.Focus();
        }

        /// <summary>
        /// Invoke blocks the raising thread until the link has been processed on the UI thread.
        /// </summary>
        private void OnDeepLinkReceived(object? sender, string uri)
        {
            // Must be invoked on UI thread since we are updating canvas/overlays
            Dispatcher.Invoke(() => ProcessDeepLink(uri));
        }

        /// <summary>
        /// Stores the target and moves _mapCenter there at once, so any render before the map is
        /// ready already uses it; tracking and following stop so they cannot override the link.
        /// </summary>
        private void QueueDeepLinkNavigation(int x, int y)
        {
            _hasPendingDeepLink = true;
            _pendingDeepLinkX = x;
            _pendingDeepLinkY = y;
            _mapCenter = new Point(x, y);
            StopMapAutoCenter();
        }

        /// <summary>
        /// Accepts only a URI whose host is "go" and that has integer x and y query values. Keys
        /// are lowercased, so "X" also works. Pairs without exactly one '=' are skipped, and a
        /// repeated key makes ToDictionary throw, which returns false. Callers use the outputs only
        /// when it returns true.
        /// </summary>
        private static bool TryParseDeepLinkCoordinates(string uri, out int x, out int y)
        {
            x = 0;
            y = 0;

            if (string.IsNullOrWhiteSpace(uri))
                return false;

            try
            {
                var parsedUri = new Uri(uri);
                if (!parsedUri.Host.Equals("go", StringComparison.OrdinalIgnoreCase))
                    return false;

                var queryParams = parsedUri.Query.TrimStart('?')
                    .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => part.Split('='))
                    .Where(part => part.Length == 2)
                    .ToDictionary(part => part[0].ToLower(), part => Uri.UnescapeDataString(part[1]));

                return queryParams.TryGetValue("x", out var sx) && int.TryParse(sx, out x)
                    && queryParams.TryGetValue("y", out var sy) && int.TryParse(sy, out y);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Brings the window forward for any non-empty link, even one that then fails to parse.
        /// Briefly setting Topmost lifts the window above the others before the saved preference is
        /// restored.
        /// </summary>
        private void ProcessDeepLink(string uri)
        {
            try
            {
                if (string.IsNullOrEmpty(uri))
                    return;

                // Bring window to front forcefully, even if it's in the background or minimized
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                
                this.Activate();
                this.Topmost = true;
                this.Topmost = _settingsService.Settings.TopMost; // Restore preference after activation
                this.Focus();

                if (!TryParseDeepLinkCoordinates(uri, out int x, out int y))
                    return;

                QueueDeepLinkNavigation(x, y);

                // Actively navigate if map is already ready, otherwise InitializeMap will pick up the queued pending state.
                if (_mapInitialized)
                {
                    // With the map ready, the link is applied at once and the pending flag is
                    // cleared straight away.
                    CenterMapOnPosition(x, y);
                    _hasPendingDeepLink = false;
                    DebugLogger.Log("LINK", $"Deep link navigation: {x}, {y}");
                }
                else
                {
                    DebugLogger.Log("LINK", $"Deep link queued until map ready: {x}, {y}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error processing deep link: " + ex.Message);
            }
        }

        /// <summary>
        /// Drop a marker at the specified world coordinates
        /// </summary>
        private void DropMarkerAt(double worldX, double worldY)
        {
            // World coordinates are truncated to whole tiles, so 1500.9 becomes 1500. Unlike
            // DropMarker_Click, no list of available types is passed.
            if (_markerService == null) return;

            var editWindow = new MarkerEditWindow(_markerService, null, _settingsService);
            ConfigureOwnedWindow(editWindow);

            // Setup as new marker at specific coordinates
            int x = (int)worldX;
            int y = (int)worldY;
            editWindow.SetupNewMarker(x, y);

            if (editWindow.ShowDialog() == true)
            {
                RefreshMarkers();
            }
        }

        private void MainWindow_Loaded_UriPrompt(object sender, RoutedEventArgs e)
        {
            // Asks only once: the prompted flag is saved whatever the answer, and nothing is asked
            // when the scheme is already registered.
            if (_settingsService != null && !_settingsService.Settings.HasPromptedForUriHandler
                && _linkHandler != null && !_linkHandler.IsUriSchemeRegistered())
            {
                var result = System.Windows.MessageBox.Show(
                    "Would you like to register 'uoam://' links to open this application?\n\nThis allows you to click shared location links to instantly navigate UOAM.",
                    "Register Link Handler",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        _linkHandler.RegisterUriScheme();
                        System.Windows.MessageBox.Show("Link handler registered successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("Failed to register handler: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                _settingsService.Settings.HasPromptedForUriHandler = true;
                _settingsService.SaveSettings();
            }
        }

        private void RegisterLinkHandler_Click(object sender, RoutedEventArgs e)
        {
            // Registering from the menu also marks the prompt as done, so the startup question is
            // not asked later.
            if (_linkHandler != null)
            {
                try
                {
                    _linkHandler.RegisterUriScheme();
                    System.Windows.MessageBox.Show("Link handler 'uoam://' registered successfully!\nYou can now click UOAM links to open this app.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    _settingsService.Settings.HasPromptedForUriHandler = true;
                    _settingsService.SaveSettings();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Failed to register handler: " + ex.Message + "\nTry running as Administrator.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

    }
}
