/*
 * Sends the game's copy shortcut to the foreground game window and waits for text to reach the
 * clipboard, reporting the outcome as an exit code; with --watch it instead runs a message-only
 * window that prints lines to standard output. In copy mode Main checks the foreground process,
 * waits for copy-related keys to be released, optionally nudges the cursor, then sends Ctrl+Alt+C,
 * or Ctrl+C with --basic. An advanced attempt that copies nothing is retried once with Ctrl+C.
 * Each stage re-checks that the same window is still foreground.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class CopyItem {
  /// <summary>
  /// Exit codes returned by Main alongside 0 for a successful copy.
  /// </summary>
  private const int OutsideGame = 10, NoItemCopied = 11, CopyFailed = 12;
  private const ushort Control = 0x11, Alt = 0x12, C = 0x43, LeftControl = 0xa2, LeftAlt = 0xa4;
  private const uint KeyUp = 2, RootWindow = 2, UnicodeText = 13;
  /// <summary>
  /// Keys polled by CopyKeysHeld; synthesized keys are sent only once none of these is down, so
  /// they do not combine with keys the user still holds.
  /// </summary>
  private static readonly int[] CopyKeys = { Control, 0x10, Alt, 0x5b, 0x5c, C };
  [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
  [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
  [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);
  [DllImport("user32.dll")] private static extern IntPtr GetAncestor(
    IntPtr window,
    uint flags
  );
  [DllImport("user32.dll")] private static extern IntPtr GetClipboardOwner();
  [DllImport("user32.dll")] private static extern bool AddClipboardFormatListener(IntPtr window);
  [DllImport("user32.dll")] private static extern bool RemoveClipboardFormatListener(
    IntPtr window
  );
  [DllImport("user32.dll")] private static extern bool PostMessage(
    IntPtr window,
    uint message,
    IntPtr wParam,
    IntPtr lParam
  );
  [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(
    IntPtr window,
    out uint pid
  );
  [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
  [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
  [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
  [DllImport("user32.dll")] private static extern uint SendInput(
    uint count,
    Input[] inputs,
    int size
  );

  [STAThread] private static int Main(string[] args) {
    if (Array.IndexOf(args, "--watch") >= 0) {
      // The using block runs Dispose, which unregisters the clipboard listener when Run returns.
      using (var watcher = new ClipboardWatcher()) return watcher.Run();
    }
    var game = GetForegroundWindow();
    if (!IsGame(game)) return OutsideGame;
    var waited = Stopwatch.StartNew();
    // Gives up with CopyFailed if focus leaves the game or the keys stay held for 1200 ms.
    while (CopyKeysHeld()) {
      if (GetForegroundWindow() != game || waited.ElapsedMilliseconds >= 1200) {
        return CopyFailed;
      }
      Thread.Sleep(10);
    }
    if (Array.IndexOf(args, "--refresh-hover") >= 0) RefreshHover(game);
    var advanced = Array.IndexOf(args, "--basic") < 0;
    var result = TryCopy(game, advanced);
    // Only an advanced attempt that timed out gets the Ctrl+C retry; CopyFailed or success is
    // returned as is.
    return advanced && result == NoItemCopied ? TryCopy(game, false) : result;
  }

  /// <summary>
  /// Moves the cursor one pixel right and back, for example from (400,300) to (401,300) and back,
  /// only when both points lie in the game's root window. The move back happens only if the cursor
  /// really reached the new point.
  /// </summary>
  private static void RefreshHover(IntPtr game) {
    Point cursor;
    if (GetForegroundWindow() != game || !GetCursorPos(out cursor) || WindowAt(cursor) != game)
      return;
    var moved = new Point { X = cursor.X + 1, Y = cursor.Y };
    if (WindowAt(moved) != game || !SetCursorPos(moved.X, moved.Y)) return;
    Point current;
    if (GetCursorPos(out current) && current.X == moved.X && current.Y == moved.Y)
      SetCursorPos(cursor.X, cursor.Y);
    Thread.Sleep(50);
  }

  private static IntPtr WindowAt(Point point) {
    return GetAncestor(WindowFromPoint(point), RootWindow);
  }

  /// <summary>
  /// Reads the sequence number before sending keys, so success needs both a new clipboard sequence
  /// number and Unicode text. Losing focus gives CopyFailed, and 1200 ms without a change gives
  /// NoItemCopied.
  /// </summary>
  private static int TryCopy(IntPtr game, bool advanced) {
    if (GetForegroundWindow() != game || CopyKeysHeld()) return CopyFailed;
    var sequence = GetClipboardSequenceNumber();
    if (!SendCopyKeys(game, advanced)) return CopyFailed;
    var waited = Stopwatch.StartNew();
    while (GetClipboardSequenceNumber() == sequence
      || !IsClipboardFormatAvailable(UnicodeText)) {
      if (GetForegroundWindow() != game) return CopyFailed;
      if (waited.ElapsedMilliseconds >= 1200) return NoItemCopied;
      Thread.Sleep(10);
    }
    return GetForegroundWindow() == game ? 0 : CopyFailed;
  }

  /// <summary>
  /// Presses the modifiers, waits 50 ms, then holds C for 80 ms. The finally block releases only
  /// what was pressed: sent counts accepted modifiers, so Alt is released only when both were
  /// accepted in advanced mode, and Ctrl whenever at least one was.
  /// </summary>
  private static bool SendCopyKeys(IntPtr game, bool advanced) {
    var modifiers = advanced
      ? new[] { Key(LeftControl, false), Key(LeftAlt, false) }
      : new[] { Key(LeftControl, false) };
    var sent = 0u;
    var cKeyDown = false;
    try {
      sent = Send(modifiers);
      if (sent != modifiers.Length) return false;
      Thread.Sleep(50);
      if (GetForegroundWindow() != game) return false;
      cKeyDown = Send(Key(C, false)) == 1;
      if (!cKeyDown) return false;
      Thread.Sleep(80);
      return true;
    } finally {
      if (cKeyDown) Send(Key(C, true));
      if (sent == 2) Send(Key(LeftAlt, true));
      if (sent > 0) Send(Key(LeftControl, true));
    }
  }

  /// <summary>
  /// Looks up the window's owning process and matches its name without regard to case; a lookup
  /// that throws either caught exception counts as not the game.
  /// </summary>
  private static bool IsGame(IntPtr window) {
    if (window == IntPtr.Zero) return false;
    uint processId;
    GetWindowThreadProcessId(window, out processId);
    try {
      using (var process = Process.GetProcessById((int)processId)) {
        var name = process.ProcessName;
        return name.Equals("PathOfExile", StringComparison.OrdinalIgnoreCase)
          || name.Equals("PathOfExileSteam", StringComparison.OrdinalIgnoreCase)
          || name.Equals("PathOfExile_x64", StringComparison.OrdinalIgnoreCase)
          || name.Equals("PathOfExile_x64Steam", StringComparison.OrdinalIgnoreCase)
          || name.Equals("PathOfExile_KG", StringComparison.OrdinalIgnoreCase);
      }
    } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; }
  }

  private static bool CopyKeysHeld() {
    // The high bit of GetAsyncKeyState's result is set while the key is down.
    foreach (var key in CopyKeys) if ((GetAsyncKeyState(key) & 0x8000) != 0) return true;
    return false;
  }
  /// <summary>
  /// Type 1 marks a keyboard input; Flags 2 marks a key release.
  /// </summary>
  private static Input Key(ushort key, bool up) {
    return new Input {
      Type = 1,
      Data = new InputData {
        Keyboard = new KeyboardInput {
          VirtualKey = key,
          Flags = up ? KeyUp : 0
        }
      }
    };
  }
  /// <summary>
  /// Returns how many events SendInput accepted, which callers compare with the number sent.
  /// </summary>
  private static uint Send(params Input[] keys) {
    return SendInput(
      (uint)keys.Length,
      keys,
      Marshal.SizeOf(typeof(Input))
    );
  }
  private sealed class ClipboardWatcher : NativeWindow, IDisposable {
    public int Run() {
      // Parent -3 makes a message-only window, which can still receive clipboard update messages.
      CreateHandle(new CreateParams { Parent = new IntPtr(-3) });
      if (!AddClipboardFormatListener(Handle)) return CopyFailed;
      var window = Handle;
      // Any read from standard input, including end of stream, posts 0x0010 to the window, which
      // WndProc uses to end the message loop.
      new Thread(() => {
        Console.Read();
        PostMessage(window, 0x0010, IntPtr.Zero, IntPtr.Zero);
      }) { IsBackground = true }.Start();
      Console.WriteLine("ready");
      Application.Run();
      return 0;
    }
    protected override void WndProc(ref Message message) {
      if (message.Msg == 0x0010) { Application.ExitThread(); return; }
      // Prints "copied" only when the game is foreground, text is available and the clipboard
      // owner is missing or is the game.
      if (message.Msg == 0x031d && IsGame(GetForegroundWindow())
        && IsClipboardFormatAvailable(UnicodeText)) {
        var owner = GetClipboardOwner();
        if (owner == IntPtr.Zero || IsGame(owner)) Console.WriteLine("copied");
      }
      base.WndProc(ref message);
    }
    public void Dispose() {
      if (Handle == IntPtr.Zero) return;
      RemoveClipboardFormatListener(Handle);
      DestroyHandle();
    }
  }
  [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
  [StructLayout(LayoutKind.Sequential)] private struct Input {
    public uint Type;
    public InputData Data;
  }
  /// <summary>
  /// Both members share offset 0, so InputData takes the size of the larger mouse member.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)] private struct InputData {
    [FieldOffset(0)] public KeyboardInput Keyboard;
    [FieldOffset(0)] public MouseInput Mouse;
  }
  [StructLayout(LayoutKind.Sequential)] private struct KeyboardInput {
    public ushort VirtualKey, ScanCode;
    public uint Flags, Time;
    public UIntPtr ExtraInfo;
  }
  [StructLayout(LayoutKind.Sequential)] private struct MouseInput {
    public int X, Y;
    public uint MouseData, Flags, Time;
    public UIntPtr ExtraInfo;
  }
}
