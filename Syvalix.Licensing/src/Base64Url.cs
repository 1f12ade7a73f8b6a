/*
 * Turns URL-safe base64 back into bytes by restoring the standard alphabet and padding.
 */
namespace Syvalix.Licensing;

internal static class Base64Url
{
    public static byte[] Decode(string value)
    {
        string b64 = value.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: length 10 gains two '=', length 12 none.
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        return Convert.FromBase64String(b64);
    }
}
