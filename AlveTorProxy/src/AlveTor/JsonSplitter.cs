using System;
using System.Text;

namespace AlveTor {
  // Splits a byte/char stream into complete top-level JSON objects (depth tracking, string-aware),
  // discarding any leading non-JSON bytes.
  public sealed class JsonSplitter {
    public const int MaxMessage = 1024 * 1024;
    private readonly Action<string> onObject;
    private readonly Decoder dec = new UTF8Encoding(false, false).GetDecoder();
    private readonly StringBuilder buf = new StringBuilder();
    private int depth, start = -1, scanned;
    private bool inStr, esc;

    public JsonSplitter(Action<string> onObject) {
      this.onObject = onObject;
    }

    public void Feed(byte[] data, int count) {
      char[] chars = new char[dec.GetCharCount(data, 0, count)];
      dec.GetChars(data, 0, count, chars, 0);
      buf.Append(chars);
      if (buf.Length > 2 * MaxMessage) { Reset(); return; }
      for (int i = scanned; i < buf.Length; i++) {
        char c = buf[i];
        if (inStr) {
          if (esc) esc = false;
          else if (c == '\\') esc = true;
          else if (c == '"') inStr = false;
        } else if (c == '"') {
          inStr = true;
        } else if (c == '{') {
          if (depth++ == 0) start = i;
        } else if (c == '}' && depth > 0) {
          if (--depth == 0) {
            string obj = buf.ToString(start, i + 1 - start);
            buf.Remove(0, i + 1);
            i = -1;
            start = -1;
            onObject(obj);
          }
        }
      }
      scanned = buf.Length;
      if (depth == 0) { buf.Length = 0; scanned = 0; }
    }

    private void Reset() {
      buf.Length = 0;
      depth = 0;
      start = -1;
      scanned = 0;
      inStr = esc = false;
    }
  }

  // Unix domain socket support without a compile-time dependency on Mono.Posix (which isn't always installed).
  // Resolved by name at run time, so this type is only initialised on the Unix path.
  internal static class UnixSock {
    private const string Posix = ", Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";

    private static Type T(string name) {
      var t = Type.GetType(name + Posix, false);
      if (t == null) throw new PlatformNotSupportedException("Mono.Posix not available");
      return t;
    }

    public static System.Net.EndPoint EndPoint(string path) {
      return (System.Net.EndPoint)Activator.CreateInstance(T("Mono.Unix.UnixEndPoint"), path);
    }

    private static object Perm(int mode) {
      var et = T("Mono.Unix.Native.FilePermissions");
      return Enum.ToObject(et, (uint)mode);
    }

    public static void Chmod(string path, int mode) {
      T("Mono.Unix.Native.Syscall").GetMethod("chmod", new[] { typeof(string), T("Mono.Unix.Native.FilePermissions") })
        .Invoke(null, new object[] { path, Perm(mode) });
    }

    // True when the file itself (a link is not followed) belongs to the user running this process.
    public static bool Owned(string path) {
      var info = Activator.CreateInstance(T("Mono.Unix.UnixSymbolicLinkInfo"), path);
      var owner = info.GetType().GetProperty("OwnerUserId").GetValue(info, null);
      return Convert.ToInt64(owner) == Convert.ToInt64(T("Mono.Unix.Native.Syscall").GetMethod("getuid").Invoke(null, null));
    }

    // Returns the previous umask, so the caller can cap socket creation mode and restore it afterwards.
    public static int Umask(int mode) {
      var ret = T("Mono.Unix.Native.Syscall").GetMethod("umask").Invoke(null, new object[] { Perm(mode) });
      return Convert.ToInt32(ret);
    }

    public const int S_IRUSR = 0x100, S_IWUSR = 0x80, S_IRWXU = 0x1C0, S_IRWXG = 0x38, S_IRWXO = 0x7;
  }
}
