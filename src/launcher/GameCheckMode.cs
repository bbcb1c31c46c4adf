namespace launcher
{
    /// <summary>How closely the game's files are compared with the server's list.</summary>
    public enum GameCheckMode
    {
        Full,
        Fast,
        VeryFast
    }
}
