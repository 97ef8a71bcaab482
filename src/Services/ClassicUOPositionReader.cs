/*
 * Runs a single-client, inbound named pipe server and turns the text lines a plugin writes into
 * the latest (x, y) position. StartAsync creates the pipe and starts a background loop that waits
 * for a connection, reads bytes into a growing text buffer, and splits it into newline-ended
 * messages. Each valid "POSITION:x,y" message is stored under a lock for GetCurrentPosition and
 * raised through PositionUpdated on the listening thread. Stop cancels the shared token source and
 * closes the pipe, which ends both the wait and the read.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace UOAMClient.Services;

/// <summary>
/// Server-side named pipe that receives position updates from the ClassicUO position plugin.
/// Plugin connects and writes "POSITION:x,y" lines; this reader parses and exposes the latest position.
/// </summary>
public class ClassicUOPositionReader
{
    /// <summary>
    /// The plugin has to open a client pipe with exactly this name for a connection to happen.
    /// </summary>
    private const string PipeName = "ClassicUO_PositionAPI";
    private NamedPipeServerStream? _pipeServer;
    private bool _isRunning;
    private Task? _listeningTask;
    private CancellationTokenSource _cancellationTokenSource = new();
    private readonly object _positionLock = new();
    /// <summary>
    /// Stays null until the first valid position arrives; the listening thread writes it and
    /// callers read it, so both go through _positionLock.
    /// </summary>
    private (int x, int y)? _lastPosition;

    /// <summary>Raised when the plugin sends a new position (x, y).</summary>
    public event EventHandler<(int x, int y)>? PositionUpdated;

    public bool IsRunning => _isRunning;

    /// <summary>
    /// Start the named pipe server and begin listening for ClassicUO plugin connections.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        try
        {
            // A second start while running returns success without creating another pipe.
            if (_isRunning)
                return true;

            // Stop cancelled the last token source, so a start after Stop takes a fresh one.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
            }

            // One server instance and inbound only, so one plugin can connect at a time;
            // Asynchronous lets the wait and read calls honor the cancellation token.
            _pipeServer = new NamedPipeServerStream(
                PipeName,
                PipeDirection.In,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous
            );

            // Set before the task starts because the loop checks this flag first and would
            // otherwise exit at once.
            _isRunning = true;
            _listeningTask = Task.Run(ListenForConnectionsAsync, _cancellationTokenSource.Token);
            Console.WriteLine("ClassicUO Position Reader: Started named pipe server");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ClassicUO Position Reader: Failed to start - {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Stop the named pipe server and cleanup resources.
    /// </summary>
    public void Stop()
    {
        try
        {
            _isRunning = false;
            // Cancelling before closing the pipe makes a pending wait or read end with
            // OperationCanceledException, which the loops treat as a normal exit.
            _cancellationTokenSource.Cancel();
            _pipeServer?.Close();
            _pipeServer?.Dispose();
            _pipeServer = null;
            
            // Stop returns after at most one second even if the listening task is still running.
            _listeningTask?.Wait(1000); // Wait up to 1 second
            Console.WriteLine("ClassicUO Position Reader: Stopped");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ClassicUO Position Reader: Error stopping - {ex.Message}");
        }
    }

    private async Task ListenForConnectionsAsync()
    {
        // Each pass waits for one client, reads from it until it disconnects or fails, then loops
        // to wait again.
        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
        {
            try
            {
                if (_pipeServer == null) break;

                Console.WriteLine("ClassicUO Position Reader: Waiting for ClassicUO connection...");
                await _pipeServer.WaitForConnectionAsync(_cancellationTokenSource.Token);
                
                if (_pipeServer.IsConnected)
                {
                    Console.WriteLine("ClassicUO Position Reader: ClassicUO connected");
                    await ReadPositionDataAsync(_pipeServer);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ClassicUO Position Reader: Connection error - {ex.Message}");
                
                // Recreate pipe for next connection
                if (_isRunning && _pipeServer != null)
                {
                    // After an error the old pipe is discarded and a new server end is created, so
                    // the next pass waits on a fresh pipe.
                    _pipeServer.Close();
                    _pipeServer.Dispose();
                    _pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, 
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                }
            }
        }
    }

    private async Task ReadPositionDataAsync(Stream pipe)
    {
        // A message can be split across reads, so chunks are joined in messageBuffer and only
        // complete lines are parsed.
        byte[] buffer = new byte[256];
        var messageBuffer = new System.Text.StringBuilder();

        try
        {
            while (_isRunning && pipe.CanRead)
            {
                int bytesRead = await pipe.ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource.Token);
                
                // Zero bytes means the plugin closed its end, which returns control to the listen
                // loop.
                if (bytesRead == 0)
                    break;

                string data = System.Text.Encoding.UTF8.GetString(buffer, 0, bytesRead);
                messageBuffer.Append(data);

                // Process complete messages (ending with newline)
                ProcessMessages(messageBuffer);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when canceling
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ClassicUO Position Reader: Read error - {ex.Message}");
        }
        finally
        {
            Console.WriteLine("ClassicUO Position Reader: ClassicUO disconnected");
        }
    }

    private void ProcessMessages(System.Text.StringBuilder messageBuffer)
    {
        string content = messageBuffer.ToString();
        int newlineIndex = content.IndexOf('\n');
        
        while (newlineIndex >= 0)
        {
            // Trim also removes a trailing carriage return. For "POSITION:10,20\r\nPOS" the
            // message is "POSITION:10,20" and "POS" is left over.
            string message = content.Substring(0, newlineIndex).Trim();
            content = content.Substring(newlineIndex + 1);
            
            if (!string.IsNullOrEmpty(message))
            {
                ProcessPositionMessage(message);
            }
            
            newlineIndex = content.IndexOf('\n');
        }

        // Keep remaining incomplete data in buffer
        messageBuffer.Clear();
        // The leftover text without a newline waits here until the rest of its line arrives.
        messageBuffer.Append(content);
    }

    private void ProcessPositionMessage(string message)
    {
        try
        {
            // Expected format: "POSITION:x,y"
            if (message.StartsWith("POSITION:"))
            {
                // 9 is the length of "POSITION:".
                string positionData = message.Substring(9); // Remove "POSITION:" prefix
                string[] coords = positionData.Split(',');
                
                // Fields after the second are ignored: "POSITION:1200,850,3" yields (1200, 850). A
                // line with a bad number or a different prefix is dropped without a log line.
                if (coords.Length >= 2 && 
                    int.TryParse(coords[0], out int x) && 
                    int.TryParse(coords[1], out int y))
                {
                    // Only the assignment is locked. The event is raised after the lock is
                    // released, so handlers never run while holding it.
                    lock (_positionLock)
                    {
                        _lastPosition = (x, y);
                    }

                    // Fire event with new position
                    PositionUpdated?.Invoke(this, (x, y));
                    
                    Console.WriteLine($"ClassicUO Position Reader: Received position ({x}, {y})");
                }
            }
        }
        catch (Exception ex)
        {
            // An exception thrown by a PositionUpdated handler also ends up here and is logged, so
            // it does not stop the reading loop.
            Console.WriteLine($"ClassicUO Position Reader: Error processing message '{message}' - {ex.Message}");
        }
    }

    /// <summary>
    /// Get the last known position from the plugin.
    /// </summary>
    public (int x, int y)? GetCurrentPosition()
    {
        // Returns null until a valid position has been received.
        lock (_positionLock)
        {
            return _lastPosition;
        }
    }

    public void Dispose()
    {
        // Stop runs first so the listening task is cancelled before its token source is disposed.
        Stop();
        _cancellationTokenSource.Dispose();
    }
}
