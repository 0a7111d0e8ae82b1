using System.Diagnostics;
using System.Security.Cryptography;

namespace System.Security.Cryptography
{
    internal enum DSASignatureFormat { Rfc3279DerSequence = 1 }
}

// In the global namespace, so that both the program's and the licensing namespace see it.
/// <summary>
/// Members that the code calls and that net48 and Polyfill do not have.
/// </summary>
internal static class Compat
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/' ? Path.IsPathRooted(path)
            : path.Length > 2 && (path[1] == ':' && path[2] is '\\' or '/' || path[0] is '\\' or '/' && path[1] is '\\' or '/');
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(nint value)
    {
        public static nint Zero => 0;
        public int ToInt32() => checked((int)value);
        public long ToInt64() => value;
    }

    extension(ECDsa key)
    {
        /// <summary>
        /// Reads a P-256 "PUBLIC KEY" block: its DER ends in the uncompressed point 04 | X | Y.
        /// </summary>
        public void ImportFromPem(string pem)
        {
            var der = Convert.FromBase64String(string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----")).Select(l => l.Trim())));
            if (der.Length != 91 || der[26] != 4) throw new CryptographicException("Nur P-256-Schlüssel werden unterstützt.");
            key.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = der.Skip(27).Take(32).ToArray(), Y = der.Skip(59).ToArray() } });
        }

        /// <summary>
        /// Turns a DER SEQUENCE of r and s into the fixed r | s form that net48 verifies; a
        /// signature that does not parse does not verify.
        /// </summary>
        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
        {
            var size = (key.KeySize + 7) / 8;
            var fixedForm = new byte[2 * size];
            var at = 2;
            if (signature.Length < 8 || signature[0] != 0x30 || signature[1] != signature.Length - 2) return false;
            for (var part = 0; part < 2; part++)
            {
                if (signature[at] != 2 || at + 2 + signature[at + 1] > signature.Length) return false;
                int length = signature[at + 1], skip = 0;
                while (length - skip > size && signature[at + 2 + skip] == 0) skip++;
                if (length - skip > size) return false;
                Array.Copy(signature, at + 2 + skip, fixedForm, part * size + size - (length - skip), length - skip);
                at += 2 + length;
            }
            return at == signature.Length && key.VerifyData(data, fixedForm, hash);
        }
    }
}
