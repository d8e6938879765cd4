/*
 * Hands at most a given number of bytes of another stream to WebView2, so a reply never runs past
 * the length its headers declared. Disposing it disposes the input and, when given, the owner that
 * keeps the input alive (the HTTP response of a proxied stream).
 */
using System;
using System.IO;

sealed class LimitedStream : Stream {
  readonly Stream input; readonly IDisposable owner; long left, total;
  public LimitedStream(Stream input, long length, IDisposable owner = null) { this.input = input; left = length; this.owner = owner; }
  public override int Read(byte[] b, int o, int n) {
    if (left <= 0) return 0;
    int read = input.Read(b, o, (int)Math.Min(n, left)); left -= read; total += read; return read;
  }
  public override bool CanRead { get { return true; } }
  public override bool CanWrite { get { return false; } }
  public override bool CanSeek { get { return false; } }
  public override long Length { get { throw new NotSupportedException(); } }
  public override long Position { get { return total; } set { throw new NotSupportedException(); } }
  public override long Seek(long x, SeekOrigin o) { throw new NotSupportedException(); }
  public override void SetLength(long n) { throw new NotSupportedException(); }
  public override void Write(byte[] b, int o, int n) { throw new NotSupportedException(); }
  public override void Flush() {}
  protected override void Dispose(bool disposing) { if (disposing) { input.Dispose(); owner?.Dispose(); } base.Dispose(disposing); }
}
