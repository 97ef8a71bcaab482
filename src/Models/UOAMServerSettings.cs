/*
 * Holds server connection settings, with host and port defaulting to localhost:2002, a password, a
 * player serial, name and color, an auto-connect flag and an update interval in milliseconds.
 */
namespace UOAMClient.Models
{
    public class UOAMServerSettings
    {
        public string Host { get; set; } = "localhost";
        public int Port { get; set; } = 2002;
        public string Password { get; set; } = string.Empty;
        public uint PlayerSerial { get; set; } = 0;
        public string PlayerName { get; set; } = string.Empty;
        public string PlayerColor { get; set; } = "#FF0000"; // Red
        public bool AutoConnect { get; set; } = false;
        public int UpdateInterval { get; set; } = 500; // ms
    }
}
