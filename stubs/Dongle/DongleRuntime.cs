// Stand-in for the licence dongle's runtime, the vendor's native library, which no package
// registry serves. It holds the one call DogService makes and always answers that no dongle is
// present, so only the trial can licence the program where it is used.
namespace DC100WinUI3.Stubs;

public static class DongleRuntime
{
    public static bool IsDonglePresent() => false;
}
