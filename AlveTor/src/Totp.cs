/*
 * Produces the current time-based one-time code for a password entry. Read looks through the
 * entry's string fields in a fixed order of known layouts, decodes the secret (Base32, hex, Base64
 * or raw UTF-8), and returns a checked Params or null. Code then hashes the time-step counter with
 * HMAC and truncates it to the requested number of digits. Generate joins the two and turns every
 * failure into an empty string.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using KeePassLib;

namespace AlveTor {
    public static class Totp {
        // Current TOTP code for an entry, or empty. Formats: KeePass (TimeOtp-*), otpauth URI in
        // "otp", KeeOtp (plain seed), legacy KeePassOTP ("TOTP Seed"). Steam skipped.
        public static string Generate(PwEntry pe, DateTime utcNow) {
            // A null from Read means no usable or supported setup; no exception reaches the
            // caller.
            var p = Read(pe);
            return p == null ? string.Empty : Code(p, utcNow);
        }

        public static string Code(Params p, DateTime utcNow) {
            // Whole seconds since the Unix epoch divided by the period, e.g. 59 s at period 30
            // gives step 1, and 60 s gives step 2.
            long ticks = (long)Math.Floor((utcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds) / p.Period;
            var buf = new byte[8];
            // Writes the counter as 8 big-endian bytes, lowest byte last.
            for (int i = 7; i >= 0; i--) { buf[i] = (byte)ticks; ticks >>= 8; }
            // Any Algo other than SHA256 or SHA512 falls back to SHA1.
            HMAC h = p.Algo == "SHA256" ? (HMAC)new HMACSHA256(p.Key) : p.Algo == "SHA512" ? (HMAC)new HMACSHA512(p.Key) : new HMACSHA1(p.Key);
            byte[] d; using (h) { d = h.ComputeHash(buf); }
            // The low nibble of the last hash byte picks a 4-byte window, offset 0 to 15, which
            // always fits in the 20-byte or longer digest.
            int off = d[d.Length - 1] & 0x0F;
            // Masking the top bit with 0x7F keeps the 31-bit value non-negative.
            int value = ((d[off] & 0x7F) << 24) | (d[off + 1] << 16) | (d[off + 2] << 8) | d[off + 3];
            int mod = 1; for (int i = 0; i < p.Digits; i++) { mod *= 10; }
            // For 6 digits mod is 1000000, so 1284755224 gives 755224, and a value like 42 pads to
            // "000042". Valid caps Digits at 8, so mod stays within int.
            return (value % mod).ToString().PadLeft(p.Digits, '0');
        }

        /// <summary>
        /// Null when the field is missing; otherwise the trimmed text.
        /// </summary>
        private static string S(PwEntry pe, string k) {
            var v = pe.Strings.Get(k);
            return v == null ? null : v.ReadString().Trim();
        }

        /// <summary>
        /// The first layout that matches wins: the TimeOtp-* fields, then "otp", then "TOTP Seed".
        /// Bad Base32, hex or Base64 throws and is caught below, giving null.
        /// </summary>
        public static Params Read(PwEntry pe) {
            try {
                byte[] key = null;
                string v;
                if (!string.IsNullOrEmpty(v = S(pe, "TimeOtp-Secret-Base32"))) { key = Base32(v); }
                else if (!string.IsNullOrEmpty(v = S(pe, "TimeOtp-Secret-Hex"))) { key = Hex(v); }
                else if (!string.IsNullOrEmpty(v = S(pe, "TimeOtp-Secret-Base64"))) { key = Convert.FromBase64String(v); }
                else if (!string.IsNullOrEmpty(v = S(pe, "TimeOtp-Secret"))) { key = Encoding.UTF8.GetBytes(v); }
                if (key != null) {
                    var p = new Params { Key = key };
                    int n;
                    // int.TryParse fails on a missing (null) field, so Length and Period keep
                    // their defaults of 6 and 30.
                    if (int.TryParse(S(pe, "TimeOtp-Length"), out n)) { p.Digits = n; }
                    if (int.TryParse(S(pe, "TimeOtp-Period"), out n)) { p.Period = n; }
                    var a = (S(pe, "TimeOtp-Algorithm") ?? "").ToUpperInvariant();
                    // Any value containing 512 or 256 selects that hash, e.g. "HMAC-SHA-256" gives
                    // SHA256; anything else gives SHA1.
                    p.Algo = a.Contains("512") ? "SHA512" : a.Contains("256") ? "SHA256" : "SHA1";
                    return Valid(p);
                }
                if (!string.IsNullOrEmpty(v = S(pe, "otp"))) {
                    if (v.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase)) { return FromUri(v); }
                    var q = Query(v);
                    if (q.ContainsKey("key")) { // KeeOtp plain format
                        return Valid(new Params { Key = Base32(q["key"]), Digits = Int(q, "size", 6), Period = Int(q, "step", 30) });
                    }
                }
                if (!string.IsNullOrEmpty(v = S(pe, "TOTP Seed"))) { // legacy KeePassOTP
                    var p = new Params { Key = Base32(v) };
                    // Settings read as "period;digits", e.g. "30;8" gives period 30 and 8 digits,
                    // and "30;S" gives null. A missing field keeps both defaults.
                    var parts = (S(pe, "TOTP Settings") ?? "").Split(';');
                    int n;
                    if (parts.Length > 0 && int.TryParse(parts[0], out n)) { p.Period = n; }
                    if (parts.Length > 1 && int.TryParse(parts[1], out n)) { p.Digits = n; }
                    else if (parts.Length > 1 && parts[1] == "S") { return null; } // Steam
                    return Valid(p);
                }
            } catch (Exception) { }
            return null;
        }

        private static Params FromUri(string uri) {
            int q = uri.IndexOf('?');
            if (q < 0 || !uri.Substring(10).StartsWith("totp", StringComparison.OrdinalIgnoreCase)) { return null; }
            var qs = Query(uri.Substring(q + 1));
            if (!qs.ContainsKey("secret")) { return null; }
            if (qs.ContainsKey("encoder") && qs["encoder"].ToLowerInvariant() == "steam") { return null; }
            var p = new Params { Key = Base32(qs["secret"]), Digits = Int(qs, "digits", 6), Period = Int(qs, "period", 30) };
            var a = qs.ContainsKey("algorithm") ? qs["algorithm"].ToUpperInvariant() : "";
            p.Algo = a.Contains("512") ? "SHA512" : a.Contains("256") ? "SHA256" : "SHA1";
            return Valid(p);
        }

        private static Params Valid(Params p) {
            // Only 6 to 8 digits, a period of 1 to 3600 seconds and a non-empty key pass; anything
            // else becomes null.
            return p.Key != null && p.Key.Length > 0 && p.Digits >= 6 && p.Digits <= 8 && p.Period > 0 && p.Period <= 3600 ? p : null;
        }

        /// <summary>
        /// Keys match case-insensitively, and a repeated key keeps its last value. Parts without
        /// '=' or with an empty key are skipped. '+' turns into a space before unescaping, so "%2B"
        /// still yields '+', e.g. "key=AB+CD&amp;size=8" gives key "AB CD" and size "8".
        /// </summary>
        private static Dictionary<string, string> Query(string s) {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in s.Split('&')) {
                var i = part.IndexOf('=');
                if (i > 0) { d[Uri.UnescapeDataString(part.Substring(0, i))] = Uri.UnescapeDataString(part.Substring(i + 1).Replace('+', ' ')); }
            }
            return d;
        }

        private static int Int(Dictionary<string, string> q, string k, int def) {
            // Falls back to def when the key is missing or not an integer.
            int n; return q.ContainsKey(k) && int.TryParse(q[k], out n) ? n : def;
        }

        /// <summary>
        /// Upper-cases the input, skips '=', spaces and hyphens, and throws FormatException on any
        /// other non-alphabet character. Each character adds 5 bits, and a byte is emitted whenever
        /// 8 are pending, e.g. "MY" gives 12 then 24, buf 408 with 10 bits, and one byte
        /// 408&gt;&gt;2 = 102. Leftover bits under 8 are dropped.
        /// </summary>
        public static byte[] Base32(string s) {
            var bytes = new List<byte>();
            int buf = 0, bits = 0;
            const string A = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            foreach (var c0 in s.ToUpperInvariant()) {
                if (c0 == '=' || c0 == ' ' || c0 == '-') { continue; }
                int v = A.IndexOf(c0);
                if (v < 0) { throw new FormatException("base32"); }
                buf = (buf << 5) | v; bits += 5;
                if (bits >= 8) { bytes.Add((byte)(buf >> (bits - 8))); bits -= 8; }
            }
            return bytes.ToArray();
        }

        private static byte[] Hex(string s) {
            // Spaces are removed first, so "0a 1b" decodes to two bytes.
            s = s.Replace(" ", "");
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) { b[i] = Convert.ToByte(s.Substring(2 * i, 2), 16); }
            return b;
        }

        /// <summary>
        /// Defaults are 6 digits, 30-second period and SHA1, which the readers keep whenever a
        /// field is absent.
        /// </summary>
        public sealed class Params { public byte[] Key; public int Digits = 6; public int Period = 30; public string Algo = "SHA1"; }
    }
}
