using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace UOAMClient.Services
{
    /// <summary>
    /// Finds running game clients (ClassicUO, and the classic client that Razor runs). Each call is
    /// a fresh scan; nothing is kept between calls.
    /// </summary>
    public class ClientDetectionService
    {
        /// <summary>
        /// The class of the assistant's hidden message window (its window-message API).
        /// </summary>
        private const string AssistantWindowClass = "UOASSIST-TP-MSG-WND";

        // Process name to client type.
        private static readonly Dictionary<string, string> ClientProcesses = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ClassicUO"] = "ClassicUO",
            ["client"] = "Razor"
        };

        // A title part shaped "Character (Shard)".
        private static readonly Regex CharacterAndShard = new(@"^(?<character>[^()]+?)\s*\((?<shard>[^()]+)\)$");

        public List<UOClientInfo> DetectUOClients()
        {
            var clients = new List<UOClientInfo>();
            var assistantOwners = OperatingSystem.IsWindows() ? GetAssistantWindowOwners() : new HashSet<int>();

            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (!ClientProcesses.TryGetValue(process.ProcessName, out var type))
                        continue;

                    var title = process.MainWindowTitle ?? string.Empty;
                    var (character, shard) = ParseWindowTitle(title);
                    clients.Add(new UOClientInfo
                    {
                        ProcessId = process.Id,
                        WindowHandle = process.MainWindowHandle,
                        WindowTitle = title,
                        Type = type,
                        CharacterName = character,
                        ShardName = shard,
                        Name = character.Length > 0 ? $"{character} ({type})" : (title.Length > 0 ? title : $"{type} ({process.Id})"),
                        UseClassicUoaApi = assistantOwners.Contains(process.Id)
                    });
                }
                catch (Exception ex)
                {
                    // A process that exits or denies access partway through is skipped.
                    Console.WriteLine($"Client scan skipped a process: {ex.Message}");
                }
                finally
                {
                    process.Dispose();
                }
            }

            return clients;
        }

        /// <summary>
        /// Reads the character and shard from a title such as "UO - Bob (Atlantic) - Razor": the
        /// first " - " part shaped "name (shard)". Empty strings when the title carries none (the
        /// client before login).
        /// </summary>
        public static (string CharacterName, string ShardName) ParseWindowTitle(string title)
        {
            foreach (var part in title.Split(" - ", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                var match = CharacterAndShard.Match(part);
                if (match.Success)
                    return (match.Groups["character"].Value.Trim(), match.Groups["shard"].Value.Trim());
            }
            return (string.Empty, string.Empty);
        }

        /// <summary>
        /// The process ids that own an assistant message window (Windows only).
        /// </summary>
        private static HashSet<int> GetAssistantWindowOwners()
        {
            var owners = new HashSet<int>();
            foreach (var window in FindAssistantWindows())
            {
                GetWindowThreadProcessId(window, out uint processId);
                owners.Add((int)processId);
            }
            return owners;
        }

        /// <summary>
        /// Every assistant message window on the desktop (Windows only).
        /// </summary>
        internal static IEnumerable<nint> FindAssistantWindows()
        {
            nint window = 0;
            while ((window = FindWindowEx(0, window, AssistantWindowClass, null)) != 0)
                yield return window;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint FindWindowEx(nint parent, nint childAfter, string className, string? windowName);

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    }
}
