/*
 * Port entry whose display text falls back to Path when FriendlyName is empty.
 */
namespace DC100WinUI3.Models;

public sealed class PortOption
{
    public string Path { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public override string ToString() => string.IsNullOrEmpty(FriendlyName) ? Path : FriendlyName;
}
