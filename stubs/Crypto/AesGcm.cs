// Stand-in for System.Security.Cryptography.AesGcm, which net48 lacks (and whose package form needs
// Windows CNG). It has only the members the session recorder calls and hands the cipher to
// BouncyCastle's GCM mode.
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSizeInBytes;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        _key = (byte[])key.Clone();
        _tagSizeInBytes = tagSizeInBytes;
    }

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(true, new AeadParameters(new KeyParameter(_key), _tagSizeInBytes * 8, nonce, associatedData));
        var output = new byte[gcm.GetOutputSize(plaintext.Length)];
        var written = gcm.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
        gcm.DoFinal(output, written);
        // BouncyCastle appends the tag to the cipher text.
        Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
        Buffer.BlockCopy(output, plaintext.Length, tag, 0, _tagSizeInBytes);
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
