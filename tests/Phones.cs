using System.Text.Json;
using Reclaim.Core;

namespace Reclaim.Tests;

/// <summary>The stubs folder, the sample phone laid out in a test's folder, and the helper started on it.</summary>
internal static class Phones
{
    internal static readonly string Stubs = FindStubs();
    internal static readonly string Serial = JsonDocument.Parse(File.ReadAllText(Path.Combine(Stubs, "phone", "phone.json"))).RootElement.GetProperty("serial").GetString()!;

    static string FindStubs()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "adb"))) return Path.Combine(d.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/adb");
    }

    /// <summary>The sample phone.json in the phone folder, RECLAIM_PHONE pointed at it, and adb on stubs/adb.</summary>
    internal static AdbService SamplePhone(string phone)
    {
        Directory.CreateDirectory(phone);
        File.Copy(Path.Combine(Stubs, "phone", "phone.json"), Path.Combine(phone, "phone.json"));
        Environment.SetEnvironmentVariable("RECLAIM_PHONE", phone);
        return new AdbService(Path.Combine(Stubs, "adb"));
    }

    internal static Task<TextsHelperClient> StartHelper(AdbService adb) =>
        TextsHelperClient.StartAsync(adb, Serial, Path.Combine(Stubs, "reclaim-helper.apk"), default);
}
