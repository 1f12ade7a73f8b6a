/*
 * The WhatsApp part of AdbService: lists the encrypted msgstore backups in WhatsApp's three backup
 * folders and checks, without reading anything, whether the adb shell may reach WhatsApp's key.
 */
namespace Reclaim.Core;

public sealed partial class AdbService
{
    /// <summary>The msgstore backups in the personal, Business and legacy folders, plus whether the
    /// key file is readable and run-as reaches WhatsApp.</summary>
    public async Task<WhatsAppBackupScan> CheckWhatsAppBackupsAsync(string serial, CancellationToken ct)
    {
        string[] folders = ["/sdcard/Android/media/com.whatsapp/WhatsApp/Databases",
            "/sdcard/Android/media/com.whatsapp.w4b/WhatsApp Business/Databases", "/sdcard/WhatsApp/Databases"];
        var r = await ShellAsync(serial, "find " + string.Join(' ', folders.Select(Q)) + " -maxdepth 1 -type f", ct).ConfigureAwait(false);
        var backups = r.Lines.Select(p => WhatsAppBackup.FromPhonePath(p.Replace("//", "/"))).OfType<WhatsAppBackup>().ToArray();
        // A missing folder only means that WhatsApp or Business isn't used on this phone.
        var warnings = r.Error.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.Contains("No such file")).ToArray();
        var key = await ReadableAsync(serial, "/data/data/com.whatsapp/files/key", ct).ConfigureAwait(false)
            || await ReadableAsync(serial, "/data/user/0/com.whatsapp/files/key", ct).ConfigureAwait(false);
        var runAs = (await ShellAsync(serial, "run-as com.whatsapp true", ct).ConfigureAwait(false)).Code == 0;
        return new WhatsAppBackupScan(serial, backups, warnings,
            key ? "WhatsApp's key file is readable at a standard path. It was not copied."
                : "WhatsApp's key file isn't readable over USB, which is normal.", DateTimeOffset.UtcNow)
        {
            RunAsAccess = runAs ? "run-as reaches WhatsApp (a debuggable build)." : "run-as is refused for WhatsApp, which is normal for store builds.",
        };
    }
}
