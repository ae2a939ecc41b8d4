/*
 * Relays length-prefixed messages between stdin/stdout and a local pipe or Unix socket. Main
 * connects first. A background thread then reads the connection, splits it into whole JSON objects
 * and writes each to stdout through Frame. Meanwhile the main thread forwards each stdin message
 * body to the connection. The process ends when either side closes.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Net.Sockets;

internal static class Proxy {
  private static readonly object outLock = new object();
  private static Stream stdout;

  private static int Main() {
    stdout = Console.OpenStandardOutput();
    // Windows uses named pipes and other platforms Unix sockets; null means no candidate accepted
    // a connection.
    Stream conn = Environment.OSVersion.Platform == PlatformID.Win32NT ? ConnectPipe() : ConnectUnix();
    if (conn == null) {
      // The error is framed like any reply so the reader of stdout can parse it.
      Frame("{\"action\":\"error\",\"error\":\"KeePass / KeePassXC is not running or browser integration is disabled\",\"errorCode\":\"not-running\"}");
      return 1;
    }

    var reader = new Thread(() => {
      var splitter = new AlveTor.JsonSplitter(Frame);
      var buf = new byte[65536];
      try {
        int n;
        while ((n = conn.Read(buf, 0, buf.Length)) > 0) splitter.Feed(buf, n);
      } catch (Exception) { }
      // Exiting, not just returning, also ends the main thread blocked on stdin; this runs on end
      // of stream or any read error.
      Environment.Exit(0);
    });
    // A background thread does not keep the process alive after Main returns.
    reader.IsBackground = true;
    reader.Start();

    var stdin = Console.OpenStandardInput();
    var hdr = new byte[4];
    while (ReadFull(stdin, hdr, 4)) {
      // BitConverter uses the machine byte order, as Frame does; on little-endian, bytes 10 00 00
      // 00 give 16.
      int len = BitConverter.ToInt32(hdr, 0);
      // A negative or oversized length ends the process rather than allocating the body.
      if (len < 0 || len > AlveTor.JsonSplitter.MaxMessage) return 1;
      var body = new byte[len];
      if (!ReadFull(stdin, body, len)) break;
      conn.Write(body, 0, len);
      conn.Flush();
    }
    return 0;
  }

  /// <summary>
  /// Read may return fewer bytes than asked, so this loops, returning false if the stream ends
  /// first.
  /// </summary>
  private static bool ReadFull(Stream s, byte[] b, int n) {
    int off = 0;
    while (off < n) {
      int r = s.Read(b, off, n - off);
      if (r <= 0) return false;
      off += r;
    }
    return true;
  }

  private static void Frame(string json) {
    byte[] data = Encoding.UTF8.GetBytes(json);
    // Oversized replies are dropped without notice.
    if (data.Length > AlveTor.JsonSplitter.MaxMessage) return;
    // Keeps each prefix and body together if Frame runs on more than one thread.
    lock (outLock) {
      stdout.Write(BitConverter.GetBytes(data.Length), 0, 4);
      stdout.Write(data, 0, data.Length);
      stdout.Flush();
    }
  }

  private static Stream ConnectPipe() {
    string user = Environment.UserName;
    // Tried in order; the first to connect within 500 ms is used.
    foreach (string name in new[] { "de.calvolia.connect_" + user, "de.mitenex.telvoro_" + user, "org.keepassxc.KeePassXC.BrowserServer_" + user }) {
      try {
        var p = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        p.Connect(500);
        return p;
      } catch (Exception) { }
    }
    return null;
  }

  // Mono.Posix is resolved by name only here, so the launcher references nothing beyond mscorlib/System.
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static Stream ConnectUnix() {
    string xdg = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
    string tmp = Path.GetTempPath();
    string user = Environment.UserName;
    var candidates = new System.Collections.Generic.List<string>();
    // Order sets priority; entries that are null or empty, as when a variable is unset, are
    // skipped.
    foreach (string c in new[] {
      Environment.GetEnvironmentVariable("TW_SOCKET"),
      xdg == null ? null : Path.Combine(xdg, "de.calvolia.connect"),
      Path.Combine(tmp, "calvolia-connect-" + user, "de.calvolia.connect"),
      xdg == null ? null : Path.Combine(xdg, "de.mitenex.telvoro"),
      Path.Combine(tmp, "telvoro-" + user, "de.mitenex.telvoro"),
      xdg == null ? null : Path.Combine(xdg, "app/org.keepassxc.KeePassXC/org.keepassxc.KeePassXC.BrowserServer"),
      xdg == null ? null : Path.Combine(xdg, "org.keepassxc.KeePassXC.BrowserServer"),
      Path.Combine(tmp, "org.keepassxc.KeePassXC.BrowserServer"),
    })
      if (!string.IsNullOrEmpty(c)) candidates.Add(c);

    foreach (string path in candidates) {
      // a socket of another user, as in a temp folder another user made, is not connected to
      if (!File.Exists(path) || !AlveTor.UnixSock.Owned(path)) continue;
      // Declared outside the try so a failed Connect can still close it.
      Socket sock = null;
      try {
        sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        sock.Connect(AlveTor.UnixSock.EndPoint(path));
        // Passing true makes the stream own the socket, so closing the stream closes it.
        return new NetworkStream(sock, true);
      } catch (Exception) { if (sock != null) sock.Close(); }
    }
    return null;
  }
}
