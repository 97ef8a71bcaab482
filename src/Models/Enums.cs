namespace UOAMClient.Models
{
    /// <summary>
    /// The tools of the drawing panel. Image and Text are placements, not saved as the last tool.
    /// </summary>
    public enum DrawingTool
    {
        Brush,
        Eraser,
        Fill,
        Image,
        Text
    }

    /// <summary>
    /// Where the autosave of the drawing overlay stands.
    /// </summary>
    public enum DrawingSaveState
    {
        Saved,
        Saving,
        Error
    }

    /// <summary>
    /// A boat's facing, in the order of its graphics; times 90 gives the rotation in degrees.
    /// </summary>
    public enum BoatFacing
    {
        North,
        East,
        South,
        West
    }

    /// <summary>
    /// The steps of a link to the group server.
    /// </summary>
    public enum UOAMConnectionState
    {
        Disconnected,
        Connecting,
        Authenticating,
        Authenticated
    }
}
