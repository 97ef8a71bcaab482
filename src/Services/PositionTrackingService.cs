using System.Diagnostics;
using System.Runtime.InteropServices;

namespace UOAMClient.Services
{
    /// <summary>
    /// Follows the selected game client's position. A client whose assistant offers the
    /// window-message API (UseClassicUoaApi, Windows only) is polled through it; otherwise the
    /// position plugin's pipe (ClassicUOPositionReader) is served. Without a client, a running one
    /// is picked up by itself (ClientHooked); a tracked client that exits is let go
    /// (ClientUnhooked).
    /// </summary>
    public class PositionTrackingService : IDisposable
    {
        private const int WM_USER = 0x0400;
        /// <summary>wParam = the callback window, lParam = 1 to get the house messages; sending it
        /// again un-registers.</summary>
        private const int WM_UOA_REGISTER = WM_USER + 200;
        /// <summary>Returns x | y &lt;&lt; 16, or 0 when nobody is logged in.</summary>
        private const int WM_UOA_GET_LOCATION = WM_USER + 202;
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        private const int PollIntervalMs = 250;
        // Scanning processes is slow, so a missing client is looked for every few polls only.
        private const int ScanEveryPolls = 8;

        private readonly ClientDetectionService _clientDetectionService;
        private readonly object _lock = new();
        private UOClientInfo? _client;
        private nint _callbackWindow;
        private nint _registeredAssistant;
        private ClassicUOPositionReader? _pipeReader;
        private Timer? _pollTimer;
        private int _pollCount;
        private (int x, int y)? _lastPosition;

        public event EventHandler<(int x, int y)>? PositionUpdated;
        public event EventHandler<UOClientInfo>? ClientHooked;
        public event EventHandler? ClientUnhooked;

        /// <summary>
        /// The window title to prefer when a client is picked up by itself.
        /// </summary>
        public string? PreferredClientMatch { get; set; }
        public bool IsTracking { get; private set; }

        public PositionTrackingService(ClientDetectionService clientDetectionService)
        {
            _clientDetectionService = clientDetectionService;
        }

        public void SetClient(UOClientInfo client) => ChangeRegistration(() => _client = client);

        /// <summary>
        /// Registers the window that receives the assistant's house messages; takes effect at once
        /// when tracking already runs.
        /// </summary>
        public void SetCallbackWindowHandle(nint handle) => ChangeRegistration(() => _callbackWindow = handle);

        /// <summary>
        /// A new client or callback window while tracking moves the assistant registration over.
        /// </summary>
        private void ChangeRegistration(Action change)
        {
            lock (_lock)
            {
                if (IsTracking)
                    UnregisterCallback();
                change();
                if (IsTracking)
                    RegisterCallback();
            }
        }

        public void StartTracking()
        {
            lock (_lock)
            {
                if (IsTracking)
                    return;
                IsTracking = true;

                // Each tracking session has its own reader.
                _pipeReader = new ClassicUOPositionReader();
                _pipeReader.PositionUpdated += (_, position) => Report(position);
                _ = _pipeReader.StartAsync();

                RegisterCallback();
                _pollCount = 0;
                _pollTimer = new Timer(_ => Poll(), null, 0, PollIntervalMs);
            }
        }

        public void StopTracking()
        {
            ClassicUOPositionReader? reader;
            lock (_lock)
            {
                if (!IsTracking)
                    return;
                IsTracking = false;
                _pollTimer?.Dispose();
                _pollTimer = null;
                UnregisterCallback();
                reader = _pipeReader;
                _pipeReader = null;
                _lastPosition = null;
            }
            reader?.Dispose();
        }

        /// <summary>
        /// The last position the client reported in this tracking session; null before the first
        /// one and after the client reported itself gone (0,0).
        /// </summary>
        public (int x, int y)? GetCurrentPosition()
        {
            lock (_lock)
                return _lastPosition is (0, 0) ? null : _lastPosition;
        }

        /// <summary>
        /// The exact title first, then the title sharing the most words (titles change at login),
        /// else the first client; null when there is none.
        /// </summary>
        public static UOClientInfo? PickBestClient(IEnumerable<UOClientInfo> clients, string? preferredTitle)
        {
            var list = clients.ToList();
            if (list.Count == 0)
                return null;
            if (string.IsNullOrWhiteSpace(preferredTitle))
                return list[0];

            var exact = list.FirstOrDefault(c => c.WindowTitle == preferredTitle);
            if (exact != null)
                return exact;

            var wanted = Words(preferredTitle);
            var nearest = list
                .Select(c => (Client: c, Shared: Words(c.WindowTitle).Count(wanted.Contains)))
                .Where(c => c.Shared > 0)
                .OrderByDescending(c => c.Shared)
                .FirstOrDefault();
            return nearest.Client ?? list[0];
        }

        private static HashSet<string> Words(string text) =>
            new(text.Split(new[] { ' ', '-', '(', ')', '[', ']', ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);

        public void Dispose() => StopTracking();

        private void Report((int x, int y) position)
        {
            lock (_lock)
            {
                if (!IsTracking || _lastPosition == position)
                    return;
                _lastPosition = position;
            }
            PositionUpdated?.Invoke(this, position);
        }

        /// <summary>
        /// Runs on the timer: lets go of a client that exited, picks up a client when there is
        /// none, and reads the position through the assistant where it is offered.
        /// </summary>
        private void Poll()
        {
            UOClientInfo? client;
            lock (_lock)
            {
                if (!IsTracking)
                    return;
                client = _client;
                _pollCount++;
            }

            if (client != null && !IsRunning(client.ProcessId))
            {
                lock (_lock)
                {
                    UnregisterCallback();
                    _client = null;
                }
                Report((0, 0));
                ClientUnhooked?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (client == null)
            {
                if (_pollCount % ScanEveryPolls == 1)
                    TryHookClient();
                return;
            }

            if (client.UseClassicUoaApi && OperatingSystem.IsWindows())
            {
                var assistant = FindAssistantFor(client.ProcessId);
                if (assistant != 0 && SendMessageTimeout(assistant, WM_UOA_GET_LOCATION, 0, 0, SMTO_ABORTIFHUNG, 500, out var result) != 0)
                {
                    var packed = (uint)result;
                    Report(((int)(packed & 0xFFFF), (int)(packed >> 16)));
                }
            }
        }

        private void TryHookClient()
        {
            var client = PickBestClient(_clientDetectionService.DetectUOClients(), PreferredClientMatch);
            if (client == null)
                return;
            lock (_lock)
            {
                if (!IsTracking || _client != null)
                    return;
                _client = client;
                RegisterCallback();
            }
            ClientHooked?.Invoke(this, client);
        }

        private static bool IsRunning(int processId)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the client's assistant to send its house messages to the callback window. Called
        /// under the lock.
        /// </summary>
        private void RegisterCallback()
        {
            if (!OperatingSystem.IsWindows() || _registeredAssistant != 0 || _callbackWindow == 0 || _client is not { UseClassicUoaApi: true })
                return;
            var assistant = FindAssistantFor(_client.ProcessId);
            if (assistant != 0 && SendMessageTimeout(assistant, WM_UOA_REGISTER, _callbackWindow, 1, SMTO_ABORTIFHUNG, 500, out _) != 0)
                _registeredAssistant = assistant;
        }

        /// <summary>
        /// Sending the registration again takes it back. Called under the lock.
        /// </summary>
        private void UnregisterCallback()
        {
            if (_registeredAssistant == 0)
                return;
            SendMessageTimeout(_registeredAssistant, WM_UOA_REGISTER, _callbackWindow, 1, SMTO_ABORTIFHUNG, 500, out _);
            _registeredAssistant = 0;
        }

        private static nint FindAssistantFor(int processId)
        {
            foreach (var window in ClientDetectionService.FindAssistantWindows())
            {
                ClientDetectionService.GetWindowThreadProcessId(window, out uint owner);
                if (owner == processId)
                    return window;
            }
            return 0;
        }

        [DllImport("user32.dll")]
        private static extern nint SendMessageTimeout(nint window, int message, nint wParam, nint lParam, uint flags, uint timeoutMs, out nint result);
    }
}
