namespace I76.Formats.Vfs;

/// <summary>Which game an install holds.</summary>
public enum GameProfile { BaseGame, Nitro }
