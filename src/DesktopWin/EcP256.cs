/*
 * ECDSA signature check over P-256 with SHA-256, for the update list's signature. Mono has no
 * ECDsa (ECDsa.Create throws NotImplementedException there), so the check is done here: the
 * public key comes from a PEM "PUBLIC KEY" (SubjectPublicKeyInfo of a P-256 key), the signature is
 * DER (SEQUENCE of r and s), the curve arithmetic is plain affine BigInteger maths.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace DesktopWin;

internal static class EcP256
{
    static readonly BigInteger P = U("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
    static readonly BigInteger N = U("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
    static readonly BigInteger A = P - 3;
    static readonly BigInteger B = U("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
    static readonly (BigInteger x, BigInteger y) G = (U("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"), U("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5"));
    static readonly byte[] CurveOid = { 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07 };

    static BigInteger U(string hex) => BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber);
    static BigInteger U(byte[] be, int at, int len)
    {
        var le = new byte[len + 1];
        for (int i = 0; i < len; i++) le[i] = be[at + len - 1 - i];
        return new BigInteger(le);
    }
    static BigInteger Mod(BigInteger a, BigInteger m) { var r = a % m; return r.Sign < 0 ? r + m : r; }
    static BigInteger Inv(BigInteger a, BigInteger m) => BigInteger.ModPow(Mod(a, m), m - 2, m);

    /// <summary>True when sig (DER) is a valid signature of data under the PEM public key; a key that isn't a P-256 public key throws.</summary>
    public static bool Verify(string pem, byte[] data, byte[] sig)
    {
        var q = Key(pem);
        if (!Der(sig, out var r, out var s) || r.Sign <= 0 || r >= N || s.Sign <= 0 || s >= N) return false;
        byte[] h;
        using (var sha = SHA256.Create()) h = sha.ComputeHash(data);
        var e = U(h, 0, h.Length);
        var w = Inv(s, N);
        var x = Add(Mul(G, Mod(e * w, N)), Mul(q, Mod(r * w, N)));
        return x != null && Mod(x.Value.x, N) == r;
    }

    static (BigInteger x, BigInteger y) Key(string pem)
    {
        var b64 = string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----")));
        var der = Convert.FromBase64String(b64);
        bool oid = false;
        for (int i = 0; i + CurveOid.Length <= der.Length && !oid; i++) oid = der.Skip(i).Take(CurveOid.Length).SequenceEqual(CurveOid);
        if (!oid || der.Length < 65 || der[der.Length - 65] != 0x04) throw new CryptographicException("The update key is not a P-256 public key.");
        var pt = (U(der, der.Length - 64, 32), U(der, der.Length - 32, 32));
        if (Mod(pt.Item2 * pt.Item2 - (pt.Item1 * pt.Item1 * pt.Item1 + A * pt.Item1 + B), P) != 0) throw new CryptographicException("The update key is not on the curve.");
        return pt;
    }

    static bool Der(byte[] d, out BigInteger r, out BigInteger s)
    {
        r = s = BigInteger.Zero;
        try
        {
            int i = 0;
            if (d[i++] != 0x30) return false;
            int len = d[i++]; if (len == 0x81) len = d[i++];
            if (i + len != d.Length) return false;
            if (d[i++] != 0x02) return false;
            int lr = d[i++]; r = U(d, i, lr); i += lr;
            if (d[i++] != 0x02) return false;
            int ls = d[i++]; s = U(d, i, ls); i += ls;
            return i == d.Length;
        }
        catch (IndexOutOfRangeException) { return false; }
    }

    static (BigInteger x, BigInteger y)? Add((BigInteger x, BigInteger y)? a, (BigInteger x, BigInteger y)? b)
    {
        if (a == null) return b;
        if (b == null) return a;
        var (x1, y1) = a.Value; var (x2, y2) = b.Value;
        BigInteger l;
        if (x1 == x2)
        {
            if (Mod(y1 + y2, P) == 0) return null;
            l = Mod(3 * x1 * x1 + A, P) * Inv(2 * y1, P);
        }
        else l = Mod(y2 - y1, P) * Inv(x2 - x1, P);
        l = Mod(l, P);
        var x3 = Mod(l * l - x1 - x2, P);
        return (x3, Mod(l * (x1 - x3) - y1, P));
    }

    static (BigInteger x, BigInteger y)? Mul((BigInteger x, BigInteger y) pt, BigInteger k)
    {
        (BigInteger x, BigInteger y)? acc = null, d = pt;
        while (k > 0)
        {
            if (!k.IsEven) acc = Add(acc, d);
            d = Add(d, d);
            k >>= 1;
        }
        return acc;
    }
}
