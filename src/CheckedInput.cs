/*
 * Wraps a download stream so that each read first asks a caller-supplied check whether the
 * transfer may continue. It counts the bytes and fails unless the stream ends at exactly the
 * expected size. An optional callback receives progress as a percentage, and seeking, writing and
 * setting Position all throw.
 */
using System;
using System.IO;

sealed class CheckedInput : Stream {
  readonly Stream input;
  readonly Func<bool> check;
  long total; readonly long expected; readonly Action<double> progress; long lastReport;
  public CheckedInput(Stream input, Func<bool> check, long expected, Action<double> progress = null) {
    this.input = input; this.check = check; this.expected = expected; this.progress = progress;
  }
  /// <summary>
  /// The check runs before every underlying read, so once it turns false the next Read throws and
  /// no further bytes arrive.
  /// </summary>
  public override int Read(byte[] b, int o, int n) {
    if (!check()) throw new IOException("Descarga cancelada.");
    int read = input.Read(b, o, n); total += read;
    // With expected 1000, reads of 600 and 400 followed by 0 pass. If the source ends at 900, the
    // zero-byte read throws, and any read that pushes total past 1000 throws at once.
    if (total > expected || (read == 0 && total != expected)) throw new IOException("Descarga incompleta.");
    // lastReport starts at zero, so the first read reports. Later reads report only once Data.Now
    // has moved more than 300 past the last report, and the read that reaches expected always
    // reports.
    if (progress != null && (Data.Now - lastReport > 300 || total == expected)) {
      lastReport = Data.Now; progress(100.0 * total / expected);
    }
    return read;
  }
  public override bool CanRead { get { return true; } }
  public override bool CanWrite { get { return false; } }
  public override bool CanSeek { get { return false; } }
  public override long Length { get { return expected; } }
  public override long Position { get { return total; } set { throw new NotSupportedException(); } }
  public override long Seek(long x, SeekOrigin o) { throw new NotSupportedException(); }
  public override void SetLength(long n) { throw new NotSupportedException(); }
  public override void Write(byte[] b, int o, int n) { throw new NotSupportedException(); }
  public override void Flush() {}
}
