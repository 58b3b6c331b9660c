namespace VeldeNex.Capture.Core;

/// <summary>A member's capabilities, projected from the primary role and member permissions.</summary>
public sealed record WindowsWorkspaceCapabilities(string PrimaryRole, IReadOnlyList<string> Permissions);
