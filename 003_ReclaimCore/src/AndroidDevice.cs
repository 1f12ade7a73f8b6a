/*
 * One Android phone as adb lists it.
 */
namespace Reclaim.Core;

/// <summary>A phone adb sees; State is adb's word for it ("device" once the phone trusts this computer).</summary>
public sealed record AndroidDevice(string Serial, string State, string Model)
{
    public bool IsAuthorized => State == "device";
    public string Label => IsAuthorized ? $"{Model} · {Serial}" : $"{Serial} — unlock the phone and allow USB debugging";
}
