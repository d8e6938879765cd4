/*
 * Keeps a downloaded song encrypted on disk. Write splits the input into 65,536-byte blocks and
 * stores each as a random IV, its AES-CBC ciphertext and an HMAC-SHA256 tag over the block number,
 * IV and ciphertext. Both keys derive from the per-download key and the context string, so a file
 * opened under another context fails its first check. The reader is a read-only, seekable Stream of
 * the plain bytes that asks the caller before every read and never returns an unchecked block.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

sealed class EncryptedAudio : Stream {
  const int Block = 65536;
  readonly FileStream file; readonly byte[] cipherKey, macKey; readonly long length; readonly Func<bool> allowed;
  long position; long cachedIndex = -1; byte[] cached;
  static byte[] Derive(byte[] key, string purpose, string context) { using (var h = new HMACSHA256(key)) return h.ComputeHash(Encoding.UTF8.GetBytes("SuenaPlayClientes/audio/" + purpose + "\n" + context)); }
  /// <summary>
  /// A block of n plain bytes takes 16 IV bytes, n rounded up to the next multiple of 16 (PKCS7
  /// always pads) and 32 tag bytes.
  /// </summary>
  static long Stored(long n) { return 16 + (n / 16 + 1) * 16 + 32; }
  static byte[] Tag(byte[] macKey, long index, byte[] data, int count) {
    using (var h = new HMACSHA256(macKey)) { h.TransformBlock(BitConverter.GetBytes(index), 0, 8, null, 0); h.TransformFinalBlock(data, 0, count); return h.Hash; }
  }
  public static void Write(string path, Stream input, byte[] key, string context) {
    byte[] cipherKey = Derive(key, "aes", context), macKey = Derive(key, "mac", context), plain = new byte[Block];
    using (var output = File.Create(path))
    using (var aes = Aes.Create()) {
      aes.Key = cipherKey;
      for (long index = 0; ; index++) {
        int n = 0, read;
        while (n < Block && (read = input.Read(plain, n, Block - n)) > 0) n += read;
        if (n == 0) break;
        aes.GenerateIV();
        byte[] sealedBlock;
        using (var encryptor = aes.CreateEncryptor()) { var cipher = encryptor.TransformFinalBlock(plain, 0, n); sealedBlock = new byte[16 + cipher.Length]; Buffer.BlockCopy(aes.IV, 0, sealedBlock, 0, 16); Buffer.BlockCopy(cipher, 0, sealedBlock, 16, cipher.Length); }
        output.Write(sealedBlock, 0, sealedBlock.Length); output.Write(Tag(macKey, index, sealedBlock, sealedBlock.Length), 0, 32);
        if (n < Block) break;
      }
    }
  }
  public EncryptedAudio(string path, byte[] key, string context, long length, Func<bool> allowed) {
    this.length = length; this.allowed = allowed; cipherKey = Derive(key, "aes", context); macKey = Derive(key, "mac", context);
    file = File.OpenRead(path);
    long expected = length / Block * Stored(Block) + (length % Block > 0 ? Stored(length % Block) : 0);
    if (length < 0 || file.Length != expected) { file.Dispose(); throw new IOException("El archivo descargado está incompleto."); }
  }
  /// <summary>
  /// Reads, checks and decrypts one whole block; a failed tag throws before anything is decrypted.
  /// </summary>
  byte[] Load(long index) {
    if (index == cachedIndex) return cached;
    int plain = (int)Math.Min(Block, length - index * Block); var data = new byte[Stored(plain)];
    file.Position = index * Stored(Block);
    for (int n = 0, read; n < data.Length; n += read) if ((read = file.Read(data, n, data.Length - n)) == 0) throw new IOException("El archivo descargado está incompleto.");
    var tag = Tag(macKey, index, data, data.Length - 32); int diff = 0;
    for (int i = 0; i < 32; i++) diff |= tag[i] ^ data[data.Length - 32 + i];
    if (diff != 0) throw new CryptographicException("El archivo descargado no pasó la verificación.");
    using (var aes = Aes.Create()) {
      aes.Key = cipherKey; var iv = new byte[16]; Buffer.BlockCopy(data, 0, iv, 0, 16); aes.IV = iv;
      using (var decryptor = aes.CreateDecryptor()) cached = decryptor.TransformFinalBlock(data, 16, data.Length - 48);
    }
    if (cached.Length != plain) throw new CryptographicException("El archivo descargado no pasó la verificación.");
    cachedIndex = index; return cached;
  }
  public override int Read(byte[] b, int o, int n) {
    if (!allowed()) throw new IOException("La autorización de Música no está vigente.");
    int total = 0;
    while (n > 0 && position < length) {
      var block = Load(position / Block); int offset = (int)(position % Block), count = Math.Min(n, block.Length - offset);
      Buffer.BlockCopy(block, offset, b, o, count); position += count; o += count; n -= count; total += count;
    }
    return total;
  }
  public override bool CanRead { get { return true; } }
  public override bool CanWrite { get { return false; } }
  public override bool CanSeek { get { return true; } }
  public override long Length { get { return length; } }
  public override long Position { get { return position; } set { if (value < 0) throw new ArgumentOutOfRangeException(); position = value; } }
  public override long Seek(long x, SeekOrigin o) { return Position = (o == SeekOrigin.Begin ? 0 : o == SeekOrigin.Current ? position : length) + x; }
  public override void SetLength(long n) { throw new NotSupportedException(); }
  public override void Write(byte[] b, int o, int n) { throw new NotSupportedException(); }
  public override void Flush() {}
  protected override void Dispose(bool disposing) { if (disposing) file.Dispose(); base.Dispose(disposing); }
}
