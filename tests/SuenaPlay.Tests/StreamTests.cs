using System;
using System.IO;
using System.Linq;
using Xunit;

public class StreamTests {
  sealed class Owner : IDisposable { public bool Disposed; public void Dispose() { Disposed = true; } }

  [Fact]
  public void LimitedStreamStopsAtItsLengthAndDisposesInputAndOwner() {
    var input = new MemoryStream(Enumerable.Range(0, 100).Select(x => (byte)x).ToArray()); var owner = new Owner();
    var limited = new LimitedStream(input, 30, owner); var buffer = new byte[64];
    Assert.Equal(30, limited.Read(buffer, 0, 64));
    Assert.Equal(0, limited.Read(buffer, 0, 64));
    limited.Dispose();
    Assert.True(owner.Disposed); Assert.False(input.CanRead);
  }

  // Download reads the response through CheckedInput: a cancelled check, a short or a long body fail.
  [Fact]
  public void CheckedInputStopsOnCancelAndOnAWrongSize() {
    bool go = true; var buffer = new byte[100];
    var cancelled = new CheckedInput(new MemoryStream(new byte[100]), () => go, 100);
    Assert.Equal(100, cancelled.Read(buffer, 0, 100)); go = false;
    Assert.Throws<IOException>(() => cancelled.Read(buffer, 0, 1));
    var shorter = new CheckedInput(new MemoryStream(new byte[90]), () => true, 100);
    Assert.Equal(90, shorter.Read(buffer, 0, 100)); Assert.Throws<IOException>(() => shorter.Read(buffer, 0, 100));
    Assert.Throws<IOException>(() => new CheckedInput(new MemoryStream(new byte[101]), () => true, 100).Read(new byte[101], 0, 101));
  }

  [Fact]
  public void EncryptedAudioRefusesShortFilesAndMovedBlocks() {
    var file = Path.GetTempFileName(); var key = Data.Bytes(32); var plain = Data.Bytes(3 * 65536);
    try {
      EncryptedAudio.Write(file, new MemoryStream(plain), key, "cuenta:cancion");
      // A length the file cannot hold is refused when the reader is built, as Download's check needs.
      Assert.ThrowsAny<Exception>(() => new EncryptedAudio(file, key, "cuenta:cancion", plain.Length + 1, () => true));
      // Each block is bound to its number: swapping the first two whole blocks must not decrypt.
      var bytes = File.ReadAllBytes(file); int stored = bytes.Length / 3;
      var swapped = bytes.Skip(stored).Take(stored).Concat(bytes.Take(stored)).Concat(bytes.Skip(2 * stored)).ToArray();
      File.WriteAllBytes(file, swapped);
      using (var audio = new EncryptedAudio(file, key, "cuenta:cancion", plain.Length, () => true))
        Assert.ThrowsAny<Exception>(() => audio.Read(new byte[10], 0, 10));
    } finally { File.Delete(file); }
  }
}
