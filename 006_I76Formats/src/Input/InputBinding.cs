namespace I76.Formats.Input;

/// <summary>
/// One binding of a command: the device, the key on it, and the devices it excludes.
/// </summary>
public sealed record InputBinding(string Device, string Key, string[]? Exclude);

/// <summary>One term of an input block: whether it is added (<see cref="Plus"/>), and the
/// device and channel it reads.</summary>
public sealed record InputTerm(bool Plus, string Device, string Channel);

/// <summary>A command with the input terms that drive it.</summary>
public sealed record InputBlock(string Command, InputTerm[] Terms);
