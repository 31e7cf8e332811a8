namespace I76.Editor.Objects;

/// <summary>Why a placement or a convoy gets refused or flagged.</summary>
public sealed record Issue(Severity Severity, string Message, int Subject = 0);
