/*
 * Records a banned player's serial, name and the time of the ban.
 */
using System;

namespace UOAMClient.Models
{
    public class BannedPlayer
    {
        public uint Serial { get; set; }
        public string Name { get; set; } = string.Empty;
        public DateTime BannedAt { get; set; }
    }
}
