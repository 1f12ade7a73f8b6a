/*
 * Describes a connected phone and its storage use, each with a display label.
 */
namespace Reclaim.Core;

// One iPhone. An unpaired phone is shown too, with a hint to tap Trust on it
public sealed record IPhoneDevice(string Udid, string Name, string Model, bool Paired)
{
    public string Label => Paired ? $"{Name} · {Model}" : $"{Name} — tap Trust on the iPhone";
}

public sealed record IPhoneStorage(long Total, long Free, long Photos, long Videos)
{
    /// <summary>
    /// Used never drops below zero, and UsedPercent is 0 when Total is 0. For example, 128 total
    /// with 32 free gives 96 used and 75 percent.
    /// </summary>
    public long Used => Math.Max(0, Total - Free);
    public double UsedPercent => Total > 0 ? Used * 100.0 / Total : 0;
    public string Label => $"{FileTypes.FormatSize(Used)} used · {FileTypes.FormatSize(Free)} free of {FileTypes.FormatSize(Total)}";
}
