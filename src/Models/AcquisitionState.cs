/*
 * Holds the current acquisition phase and, optionally, the last error message.
 */
namespace DC100WinUI3.Models;

public sealed class AcquisitionState
{
    public AcquisitionPhase Phase { get; set; }
    public string? LastError { get; set; }
}
