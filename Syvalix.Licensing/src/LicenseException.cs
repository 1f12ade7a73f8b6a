/*
 * An exception that carries a Code string alongside its message for callers to check.
 */
using System;

namespace Syvalix.Licensing
{
    public sealed class LicenseException : Exception
    {
        public LicenseException(string code, string message) : base(message)
        {
            Code = code;
        }

        public string Code { get; }
    }
}
