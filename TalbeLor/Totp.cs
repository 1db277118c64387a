using System;
using OtpNet;

namespace TalbeLor
{
    /// <summary>
    /// RFC 6238 code (30-second steps, HMAC-SHA1, 6 digits) of a Base32 secret, worked out by Otp.NET.
    /// </summary>
    class Totp
    {
        private OtpNet.Totp totp;

        public Totp(string secret)
        {
            totp = new OtpNet.Totp(Base32Encoding.ToBytes(secret));
        }

        /// <summary>
        /// The code for a time in Unix seconds, as six digits with the leading zeros kept.
        /// </summary>
        public string getCode(ulong time)
        {
            return totp.ComputeTotp(DateTimeOffset.FromUnixTimeSeconds((long)time).UtcDateTime);
        }
    }
}
