using System.Security.Cryptography;
using NaCl;

namespace AlveTor
{
    // NaCl crypto_box (Curve25519/XSalsa20/Poly1305) for the browser channel, handed on to NaCl.Net.
    internal static class Nacl
    {
        public static void KeyPair(out byte[] publicKey, out byte[] secretKey)
        {
            Curve25519XSalsa20Poly1305.KeyPair(out secretKey, out publicKey);
        }

        // The 16-byte Poly1305 tag followed by the ciphertext.
        public static byte[] Box(byte[] message, byte[] nonce, byte[] theirPublicKey, byte[] mySecretKey)
        {
            byte[] box = new byte[message.Length + 16];
            using (var b = new Curve25519XSalsa20Poly1305(mySecretKey, theirPublicKey))
                b.Encrypt(box, 0, message, 0, message.Length, nonce, 0);
            return box;
        }

        // The plaintext, or null when the box does not authenticate.
        public static byte[] BoxOpen(byte[] box, byte[] nonce, byte[] theirPublicKey, byte[] mySecretKey)
        {
            if (box.Length < 16) return null;
            byte[] message = new byte[box.Length - 16];
            using (var b = new Curve25519XSalsa20Poly1305(mySecretKey, theirPublicKey))
                return b.TryDecrypt(message, 0, box, 0, box.Length, nonce, 0) ? message : null;
        }

        // nonce + 1 as a little-endian number, as sodium_increment does.
        public static byte[] Increment(byte[] nonce)
        {
            byte[] r = (byte[])nonce.Clone();
            for (int i = 0; i < r.Length && ++r[i] == 0; i++) { }
            return r;
        }

        public static byte[] RandomBytes(int n)
        {
            byte[] b = new byte[n];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(b);
            return b;
        }
    }
}
