namespace I76.Formats.Shell;

/// <summary>A key as <see cref="ChatEntry.Press"/> sees it; Other types its character.</summary>
public enum ChatKey { Other, Enter, Escape, Backspace, Send = Enter, Close = Escape, Back = Backspace }

/// <summary>What a key press did to the entry.</summary>
public enum ChatResult { None, Cancelled, Sent, Write = Sent }
