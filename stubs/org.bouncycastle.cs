// Stand-in for the Java-style org.bouncycastle.crypto API (IKVM), which no registry serves: hands on to the served BouncyCastle.Cryptography.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;

namespace org.bouncycastle.crypto
{
    /// <summary>
    /// Only three of the Java interface's members exist here: getAlgorithmName, reset and
    /// single-byte update are absent.
    /// </summary>
    public interface Digest
    {
        void update(byte[] datos, int inicio, int largo);
        int getDigestSize();
        int doFinal(byte[] salida, int inicio);
    }

    public abstract class DigestBC : Digest
    {
        readonly IDigest digest;
        protected DigestBC(IDigest digest) { this.digest = digest; }
        public void update(byte[] datos, int inicio, int largo) => digest.BlockUpdate(datos, inicio, largo);
        public int getDigestSize() => digest.GetDigestSize();
        public int doFinal(byte[] salida, int inicio) => digest.DoFinal(salida, inicio);
    }
}

namespace org.bouncycastle.crypto.digests
{
    public class SHA512Digest : DigestBC { public SHA512Digest() : base(new Sha512Digest()) { } }
    public class SHA384Digest : DigestBC { public SHA384Digest() : base(new Sha384Digest()) { } }
    public class SHA256Digest : DigestBC { public SHA256Digest() : base(new Sha256Digest()) { } }
    public class SHA1Digest : DigestBC { public SHA1Digest() : base(new Sha1Digest()) { } }
    public class MD5Digest : DigestBC { public MD5Digest() : base(new Org.BouncyCastle.Crypto.Digests.MD5Digest()) { } }
}
