using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace UOAMClient.Services
{
    public class LinkHandlerService
    {
        /// <summary>
        /// Used as the key name under HKCU\Software\Classes, which makes links of the form uoam:…
        /// open this program.
        /// </summary>
        private const string PROTOCOL = "uoam";
        /// <summary>
        /// The server loop and SendToRunningInstance must use the same name to find each other.
        /// </summary>
        private const string PIPE_NAME = "UOAM_DeepLink_Pipe";
        
        /// <summary>
        /// Raised on a thread-pool thread, not the caller's, carrying the whole line that was
        /// received.
        /// </summary>
        public event EventHandler<string>? DeepLinkReceived;
        private CancellationTokenSource? _cancellationTokenSource;

        public bool IsUriSchemeRegistered()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + PROTOCOL);
                if (key == null) return false;

                using var commandKey = key.OpenSubKey(@"shell\open\command");
                if (commandKey == null) return false;

                string? command = commandKey.GetValue(null) as string;
                string exePath = Environment.ProcessPath!;
                // True only when the stored command contains the current executable path, so
                // moving the executable makes this false and a new registration is needed. The
                // match is a substring check.
                return command != null && !string.IsNullOrEmpty(exePath) && command.Contains(exePath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes under the current user's hive, so no elevation is needed. Returns without writing
        /// anything when the process path is unknown.
        /// </summary>
        public void RegisterUriScheme()
        {
            try
            {
                string? exePath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exePath)) return;

                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + PROTOCOL))
                {
                    key.SetValue(null, "URL:UOAM Protocol");
                    // An empty "URL Protocol" value is what Windows looks for to treat this key as
                    // a URL scheme handler.
                    key.SetValue("URL Protocol", "");
                    using (var defaultIcon = key.CreateSubKey("DefaultIcon"))
                    {
                        defaultIcon.SetValue(null, $"\"{exePath}\",0");
                    }
                    using (var commandKey = key.CreateSubKey(@"shell\open\command"))
                    {
                        // "%1" receives the full link, quoted, as the first command-line argument.
                        commandKey.SetValue(null, $"\"{exePath}\" \"%1\"");
                        DebugLogger.Log("LINK", "Registered uoam:// handler to " + exePath);
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Log("ERROR", "Failed to register URI scheme: " + ex.Message);
                throw; // Let caller handle UI notification
            }
        }

        public void StartIpcServer()
        {
            // Each call makes a new token source. StopIpcServer cancels only the most recent one.
            _cancellationTokenSource = new CancellationTokenSource();
            Task.Run(() => ServerLoop(_cancellationTokenSource.Token));
        }

        /// <summary>
        /// The OS launches a second process via the uoam:// handler. That process forwards the
        /// URI here, so the already-running window receives the link.
        /// Returns false when no instance is running, letting the caller proceed normally.
        /// </summary>
        public static bool SendToRunningInstance(string uri)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.Out))
                {
                    // Waits at most 500 ms. With no listening instance the connect throws, and the
                    // method returns false.
                    client.Connect(500);
                    using (var writer = new StreamWriter(client))
                    {
                        // Sends one line per link to match the server's single ReadLineAsync.
                        writer.WriteLine(uri);
                        writer.Flush();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private async Task ServerLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Only one server instance exists at a time, and it is recreated after every
                    // connection, so links are accepted one after another. Byte mode, since the
                    // reader is line-based and Message mode exists only on Windows.
                    using (var server = new NamedPipeServerStream(PIPE_NAME, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        // Cancelling while this waits throws OperationCanceledException, which
                        // ends the loop through the break below.
                        await server.WaitForConnectionAsync(token);
                        using (var reader = new StreamReader(server))
                        {
                            // Only the first line of each connection is read, and anything after
                            // it is dropped when the pipe is disposed.
                            string? msg = await reader.ReadLineAsync();
                            if (!string.IsNullOrEmpty(msg))
                            {
                                DebugLogger.Log("LINK", "Received IPC Deep Link: " + msg);
                                // Handlers run inside this try, so an exception from a handler is
                                // logged as a server error and followed by the one-second pause.
                                DeepLinkReceived?.Invoke(this, msg);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) 
                {
                    break;
                }
                catch (Exception ex)
                {
                    DebugLogger.Log("ERROR", "IPC Server Error: " + ex.Message);
                    // Waits one second before recreating the pipe. If cancellation arrives during
                    // this wait, Task.Delay throws out of the loop and the background task ends.
                    await Task.Delay(1000, token);
                }
            }
        }

        public void StopIpcServer()
        {
            // Does nothing if the server was never started.
            _cancellationTokenSource?.Cancel();
        }
    }
}
