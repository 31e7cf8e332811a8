namespace I76.Server;

/// <summary>The host's answer to a join asked about in an invite-only game. The console names
/// them Allow, Refuse and Hold; the game's HUD names the same answers Accept, Decline and Hide.</summary>
public enum InviteAnswer
{
    /// <summary>Let the player in.</summary>
    Allow,
    /// <summary>Turn the player away.</summary>
    Refuse,
    /// <summary>Keep the player waiting and ask about the next one first.</summary>
    Hold,
    Accept = Allow,
    Decline = Refuse,
    Hide = Hold,
}
