namespace VectorMEP;

/// <summary>An edit of the project: the edited project, the part to connect to, if any, and
/// whether to disconnect.</summary>
public sealed record MepProjectEdit(MepProject Project, string? ConnectTo = null, bool Disconnect = false);
