/*
 * Reads and rewrites icon positions in the desktop list view owned by Explorer by sending
 * list-view messages to it from another process. Those messages carry pointers, so WithProcess
 * allocates one 4096-byte block inside the owning process, and ReadAt and WriteAt stage an item
 * struct, a text buffer and a point there, copying bytes in and out. Every message goes through
 * SendMessage, which caps each wait at 500 ms or at the thread's remaining budget set by
 * NativeScope. ObserveEnvironment snapshots the window, process, DPI, spacing and monitor layout,
 * and SetLiveSpacing refuses to act once that snapshot no longer matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorvaRix.IconArrange {
/// <summary>
/// Every public path calls Find or takes a handle from it, then calls EnsureManual before touching
/// positions or spacing.
/// </summary>
internal static class DesktopListView {
  private const uint LVM_FIRST = 0x1000;
  private const uint LVM_GETITEMCOUNT = LVM_FIRST + 4;
  private const uint LVM_GETITEMPOSITION = LVM_FIRST + 16;
  private const uint LVM_SETITEMPOSITION = LVM_FIRST + 15;
  private const uint LVM_GETITEMTEXTW = LVM_FIRST + 115;
  private const uint PROCESS_VM_OPERATION = 8, PROCESS_VM_READ = 0x10, PROCESS_VM_WRITE = 0x20, PROCESS_QUERY_INFORMATION = 0x400;
  private const uint MEM_COMMIT = 0x1000, MEM_RELEASE = 0x8000, PAGE_READWRITE = 4;
  private const int LVIF_TEXT = 0x0001, GWL_STYLE = -16, LVS_AUTOARRANGE = 0x0100;
  [DllImport("user32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern IntPtr SendMessageTimeout(IntPtr h, uint message, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out UIntPtr result);
  [DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
  [DllImport("user32.dll")] private static extern IntPtr GetWindowDpiAwarenessContext(IntPtr h);
  [DllImport("user32.dll")] private static extern int GetAwarenessFromDpiAwarenessContext(IntPtr context);
  [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr h);
  [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr h, out NativeRect rect);
  [DllImport("user32.dll")] private static extern bool ScreenToClient(IntPtr h, ref NativePoint point);
  [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorCallback callback, IntPtr data);
  [DllImport("user32.dll", CharSet=CharSet.Unicode)]
  private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
  [DllImport("user32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern IntPtr CreateWindowEx(uint extendedStyle, string cls, string text, uint style,
    int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter);
  [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr window);
  [DllImport("user32.dll", CharSet=CharSet.Unicode)]
  private static extern IntPtr FindWindow(string cls, string title);
  [DllImport("user32.dll", CharSet=CharSet.Unicode)]
  private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
  [DllImport("user32.dll")] private static extern bool RedrawWindow(IntPtr hWnd, IntPtr updateRect, IntPtr updateRegion, uint flags);
  [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
  [DllImport("user32.dll", EntryPoint="GetWindowLongPtrW")] private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);
  [DllImport("kernel32.dll", SetLastError=true)]
  private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);
  [DllImport("kernel32.dll", SetLastError=true)]
  private static extern IntPtr VirtualAllocEx(IntPtr process, IntPtr address, UIntPtr size, uint type, uint protect);
  [DllImport("kernel32.dll", SetLastError=true)]
  private static extern bool VirtualFreeEx(IntPtr process, IntPtr address, UIntPtr size, uint freeType);
  [DllImport("kernel32.dll", SetLastError=true)]
  private static extern bool WriteProcessMemory(IntPtr process, IntPtr address, byte[] buffer, int size, out IntPtr written);
  [DllImport("kernel32.dll", SetLastError=true)]
  private static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, int size, out IntPtr read);
  [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
  /// <summary>
  /// Per-thread time budget in milliseconds; while it is null, each message may wait the full 500
  /// ms.
  /// </summary>
  [ThreadStatic] private static Func<int> nativeRemaining;
  /// <summary>
  /// Switches the calling thread's DPI awareness context and installs the budget callback,
  /// returning a scope that restores both the previous budget and the old context. Because the
  /// state is thread-static, dispose the scope on the same thread; nested scopes restore in reverse
  /// order since each one captures the value that was current before it.
  /// </summary>
  internal static IDisposable NativeScope(Func<int> remaining) {
    IntPtr old;
    Func<int> previous = nativeRemaining;
    try { old = SetThreadDpiAwarenessContext(new IntPtr(-4)); }
    catch (EntryPointNotFoundException e) { throw new InvalidOperationException("실제 모니터 DPI를 확인하는 Windows API를 사용할 수 없습니다. 설정을 보존합니다.", e); }
    if (old == IntPtr.Zero) throw new Win32Exception("모니터 DPI 인식 컨텍스트를 설정하지 못했습니다.");
    nativeRemaining = remaining;
    return new Scope(delegate { nativeRemaining = previous; SetThreadDpiAwarenessContext(old); });
  }
  /// <summary>
  /// Set only while WithProcess runs, so a timed-out read inside it can mark the remote block as
  /// still in use.
  /// </summary>
  [ThreadStatic] private static RemoteLease remoteLease;
  private sealed class RemoteLease { internal bool Uncertain; }
  /// <summary>
  /// The wait is the smaller of 500 ms and the remaining budget, so with 120 ms left the call waits
  /// at most 120 ms, and with 0 left it throws before anything is sent. A zero return from the
  /// timeout call is treated as failure for every message.
  /// </summary>
  private static IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam) {
    int timeout = nativeRemaining == null ? 500 : Math.Min(500, nativeRemaining());
    if (timeout <= 0) throw new TimeoutException("아이콘 작업 제한 시간이 지났습니다. 추가 쓰기를 중단했습니다.");
    UIntPtr result;
    if (SendMessageTimeout(window, message, wParam, lParam, 0x2 | 0x20 | 0x1, (uint)timeout, out result) == IntPtr.Zero) {
      // After a timed-out text or position request, Explorer may still write into the shared block
      // later, so the lease is flagged and WithProcess will not free that memory.
      if (remoteLease != null && (message == LVM_GETITEMTEXTW || message == LVM_GETITEMPOSITION)) remoteLease.Uncertain = true;
      throw new TimeoutException("Explorer 응답이 지연되거나 연결이 바뀌었습니다. 이번 적용을 중단했습니다.");
    }
    return new IntPtr((long)result.ToUInt64());
  }
  /// <summary>
  /// Fails unless exactly the requested number of bytes was copied, so callers never decode a
  /// partly filled buffer.
  /// </summary>
  private static byte[] ReadChecked(IntPtr process, IntPtr address, int size) {
    byte[] data = new byte[size]; IntPtr read;
    if (!ReadProcessMemory(process, address, data, size, out read) || read.ToInt64() != size)
      throw new Win32Exception(Marshal.GetLastWin32Error(), "Explorer 아이콘 정보를 완전히 읽지 못했습니다.");
    return data;
  }
  /// <summary>
  /// Re-observes the whole environment first, so a changed window, process, DPI or monitor setup
  /// aborts the call before any spacing is sent.
  /// </summary>
  internal static void SetLiveSpacing(LayoutObservation expected, int x, int y) {
    if (ObserveEnvironment().EnvironmentKey != expected.EnvironmentKey)
      throw new LayoutEnvironmentChangedException(null);
    IntPtr h = expected.Window; EnsureManual(h);
    if (x < 32 || x > 1024 || y < 32 || y > 1024)
      throw new InvalidDataException("live 간격 범위 오류");
    // Width goes in the low 16 bits and height in the high 16; for example x = 75, y = 100 packs
    // to 0x0064004B.
    SendMessage(h, 0x1035, IntPtr.Zero, new IntPtr(x | (y << 16)));
  }
  /// <summary>
  /// Steps run in a fixed order: find and check the window, confirm its owning process, read DPI
  /// and client size, read live and stored spacing, then measure each monitor. A final Find
  /// confirms that the same window is still current.
  /// </summary>
  internal static LayoutObservation ObserveEnvironment() {
    IntPtr h = Find(); EnsureManual(h);
    // The low two style bits must be zero; any other view mode is rejected.
    if ((GetWindowLongPtr(h, GWL_STYLE).ToInt64() & 3) != 0)
      throw new InvalidOperationException("Explorer 큰 아이콘 보기가 아닙니다. 저장 배치를 보존합니다.");
    uint owner; GetWindowThreadProcessId(h, out owner);
    long started;
    try {
      using (Process p = Process.GetProcessById((int)owner)) {
        if (!p.ProcessName.Equals("explorer", StringComparison.OrdinalIgnoreCase))
          throw new InvalidDataException("Explorer 소유 아이콘 창이 아닙니다.");
        // The start time, together with the process id, identifies this particular Explorer
        // instance, so a restart yields a different snapshot.
        started = p.StartTime.ToUniversalTime().Ticks;
      }
    } catch (ArgumentException) { throw new LayoutEnvironmentChangedException(null); }
    catch (InvalidOperationException) { throw new LayoutEnvironmentChangedException(null); }
    if (GetAwarenessFromDpiAwarenessContext(GetWindowDpiAwarenessContext(h)) != 2)
      throw new InvalidOperationException("Explorer의 모니터 DPI 인식 상태를 확인하지 못했습니다. 간격을 임의 보정하지 않습니다.");
    uint dpi = GetDpiForWindow(h); NativeRect client;
    if (dpi == 0 || !GetClientRect(h, out client)) throw new Win32Exception("Explorer DPI/화면 크기를 읽지 못했습니다.");
    // The low 16 bits are read as the horizontal spacing and the high 16 bits as the vertical;
    // 0x0064004B splits into 75 and 100.
    uint spacing = unchecked((uint)SendMessage(h, 0x1033, IntPtr.Zero, IntPtr.Zero).ToInt64());
    LayoutObservation result = new LayoutObservation { Window = h, ProcessId = owner, ProcessStarted = started, WindowDpi = dpi,
      LiveX = (int)(spacing & 0xffffu), LiveY = (int)(spacing >> 16), Client = client.Rectangle };
    if (result.LiveX < 32 || result.LiveY < 32 || result.LiveX > 1024 || result.LiveY > 1024)
      throw new InvalidDataException("Explorer live 간격을 읽지 못했습니다.");
    // Both registry values must parse as integers; a missing key or either unparsable value
    // throws.
    using (RegistryKey metrics = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop\WindowMetrics", false)) {
      if (metrics == null || !int.TryParse(Convert.ToString(metrics.GetValue("IconSpacing"), CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result.StoredX) ||
        !int.TryParse(Convert.ToString(metrics.GetValue("IconVerticalSpacing"), CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result.StoredY))
        throw new InvalidDataException("Windows 저장 아이콘 간격을 읽지 못했습니다.");
    }
    Exception failure = null;
    // Exceptions must not escape into the native enumeration, so the callback stores the first
    // failure and returns false, which ends the enumeration; the error is rethrown after the call.
    MonitorCallback callback = delegate(IntPtr monitor, IntPtr dc, ref NativeRect rect, IntPtr data) {
      try {
        MonitorInfo info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
        if (!GetMonitorInfo(monitor, ref info)) throw new Win32Exception(Marshal.GetLastWin32Error());
        // A hidden 1x1 window placed one pixel inside the monitor's top-left corner lets
        // GetDpiForWindow report that monitor's own DPI; the probe is destroyed even if the query
        // throws.
        IntPtr probe = CreateWindowEx(0, "STATIC", "", 0x80000000, info.Monitor.Left + 1, info.Monitor.Top + 1, 1, 1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (probe == IntPtr.Zero) throw new Win32Exception("모니터 DPI 확인용 숨김 창 생성 실패");
        uint monitorDpi;
        try { monitorDpi = GetDpiForWindow(probe); } finally { DestroyWindow(probe); }
        if (monitorDpi == 0) throw new InvalidDataException("모니터 DPI 미확인");
        NativePoint topLeft = new NativePoint(info.Monitor.Left, info.Monitor.Top), bottomRight = new NativePoint(info.Monitor.Right, info.Monitor.Bottom);
        // Monitor corners are converted into the list view's client coordinates so they can be
        // intersected with its client rectangle.
        if (!ScreenToClient(h, ref topLeft) || !ScreenToClient(h, ref bottomRight)) throw new Win32Exception("Explorer 좌표 변환 실패");
        Rectangle clipped = Rectangle.Intersect(Rectangle.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y), result.Client);
        // Every monitor must overlap the icon area; a monitor that lies outside it fails the whole
        // observation.
        if (clipped.Width <= 0 || clipped.Height <= 0) throw new InvalidDataException("모니터와 Explorer 영역이 일치하지 않습니다.");
        result.Monitors.Add(new LayoutMonitor { Name = info.Device, ScreenBounds = info.Monitor.Rectangle, Bounds = clipped,
          Dpi = monitorDpi, Primary = (info.Flags & 1) != 0 });
        return true;
      } catch (Exception error) { failure = error; return false; }
    };
    if (!EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero) || failure != null) throw new IOException("모니터 구성을 읽지 못했습니다.", failure);
    // Sorting by device name keeps the monitor list in the same order across observations,
    // regardless of enumeration order.
    result.Monitors = result.Monitors.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
    if (result.Monitors.Count == 0) throw new InvalidOperationException("사용 중인 모니터가 없습니다.");
    if (Find() != h) throw new LayoutEnvironmentChangedException(null);
    return result;
  }
  internal static Dictionary<string, NativePoint> Read() { return ReadAt(Find()); }
  /// <summary>
  /// Returns display name to position, compared case-insensitively in the current culture. Items
  /// with blank names, or whose position request returns zero, are left out; two items with the
  /// same name throw, because a name could then not pick out a single icon.
  /// </summary>
  internal static Dictionary<string, NativePoint> ReadAt(IntPtr h) {
    EnsureManual(h);
    var result = new Dictionary<string, NativePoint>(StringComparer.CurrentCultureIgnoreCase);
    WithProcess(h, delegate(IntPtr process, IntPtr block) {
      int itemSize = Marshal.SizeOf(typeof(LVITEM));
      // Layout of the remote block: the item struct at offset 0, the 1024-byte text buffer at
      // 0x400 (512 UTF-16 characters, ending at 0x800), and the 8-byte point at 0xC00.
      IntPtr text = IntPtr.Add(block, 0x0400), point = IntPtr.Add(block, 0x0c00);
      int count = (int)SendMessage(h, LVM_GETITEMCOUNT, IntPtr.Zero, IntPtr.Zero);
      // The count is bounded so that a corrupt or unexpected reply cannot start an unbounded loop
      // of cross-process calls.
      if (count < 0 || count > 4096) throw new InvalidDataException("Explorer 아이콘 개수가 안전 범위를 벗어났습니다.");
      for (int i = 0; i < count; i++) {
        // The struct is written again for every item because the text request may change fields in
        // the remote copy.
        LVITEM item = new LVITEM { mask = LVIF_TEXT, iItem = i, pszText = text, cchTextMax = 512 };
        WriteStruct(process, block, item, itemSize);
        SendMessage(h, LVM_GETITEMTEXTW, new IntPtr(i), block);
        string name = DecodeText(ReadChecked(process, text, 1024));
        if (string.IsNullOrWhiteSpace(name)) continue;
        if (SendMessage(h, LVM_GETITEMPOSITION, new IntPtr(i), point) == IntPtr.Zero) continue;
        var bytes = ReadChecked(process, point, 8);
        if (result.ContainsKey(name)) throw new InvalidDataException("같은 표시명의 아이콘이 여러 개 있습니다. 자동 적용을 보류합니다: " + name);
        result.Add(name, new NativePoint(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4)));
      }
    });
    return result;
  }
  internal static Dictionary<string, NativePoint> ReadWithWait(int seconds) {
    return RetryDesktopOperation(Read, seconds, null);
  }
  internal static void WriteWithWait(IDictionary<string, NativePoint> positions, int seconds) {
    RetryDesktopOperation<bool>(delegate { Write(positions); return true; }, seconds, null);
  }
  /// <summary>
  /// The operation always runs at least once, and the deadline is at least one second away. Only an
  /// InvalidOperationException whose message chain contains the phrase Find uses when the window is
  /// missing is retried, after 500 ms or the supplied delay; any other exception propagates at
  /// once. When time runs out, the last such error is attached as the inner exception.
  /// </summary>
  internal static T RetryDesktopOperation<T>(Func<T> operation, int seconds, Action delay = null) {
    DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, seconds)); Exception last = null;
    do {
      try { return operation(); }
      catch (InvalidOperationException e) when (IsDesktopUnavailable(e)) {
        last = e;
        if (delay == null) Thread.Sleep(500); else delay();
      }
    } while (DateTime.UtcNow < deadline);
    throw new InvalidOperationException("Windows 바탕화면 준비를 " + Math.Max(1, seconds) + "초 기다렸지만 아이콘 창을 찾지 못했습니다.", last);
  }
  /// <summary>
  /// Walks the inner-exception chain recursively, so a wrapped failure from Find also counts.
  /// </summary>
  internal static bool IsDesktopUnavailable(Exception error) {
    return error != null && ((error.Message ?? "").IndexOf("바탕화면 아이콘 창", StringComparison.OrdinalIgnoreCase) >= 0 || IsDesktopUnavailable(error.InnerException));
  }
  internal static void Write(IDictionary<string, NativePoint> positions) { WriteAt(Find(), positions, null, null); }
  /// <summary>
  /// Positions are matched by exact name using the dictionary's own comparer. For each match the
  /// name is read a second time, after the optional require callback, and the write is abandoned if
  /// the item at that index has changed in between. The written callback fires only after Explorer
  /// accepts the position.
  /// </summary>
  internal static void WriteAt(IntPtr h, IDictionary<string, NativePoint> positions, Action require, Action<string, NativePoint> written) {
    // An empty map returns before the auto-arrange check and before the owning process is opened.
    if (positions.Count == 0) return;
    EnsureManual(h);
    WithProcess(h, delegate(IntPtr process, IntPtr block) {
      int itemSize = Marshal.SizeOf(typeof(LVITEM)); IntPtr text = IntPtr.Add(block, 0x0400);
      int count = (int)SendMessage(h, LVM_GETITEMCOUNT, IntPtr.Zero, IntPtr.Zero);
      if (count < 0 || count > 4096) throw new InvalidDataException("Explorer 아이콘 개수 오류");
      for (int i = 0; i < count; i++) {
        LVITEM item = new LVITEM { mask = LVIF_TEXT, iItem = i, pszText = text, cchTextMax = 512 };
        WriteStruct(process, block, item, itemSize);
        SendMessage(h, LVM_GETITEMTEXTW, new IntPtr(i), block);
        string name = DecodeText(ReadChecked(process, text, 1024));
        NativePoint point; if (!positions.TryGetValue(name, out point)) continue;
        // Each coordinate must fit a signed 16-bit value because both are packed into one 32-bit
        // parameter.
        if (point.X < short.MinValue || point.X > short.MaxValue || point.Y < short.MinValue || point.Y > short.MaxValue) throw new InvalidDataException("Explorer 위치 좌표 범위 오류");
        if (require != null) require();
        WriteStruct(process, block, item, itemSize);
        SendMessage(h, LVM_GETITEMTEXTW, new IntPtr(i), block);
        if (DecodeText(ReadChecked(process, text, 1024)) != name)
          throw new LayoutEnvironmentChangedException(null);
        // The low 16 bits hold X and the high 16 bits hold Y, so X = 100, Y = -20 packs to
        // 0xFFEC0064.
        IntPtr packed = new IntPtr((point.X & 0xffff) | ((point.Y & 0xffff) << 16));
        if (SendMessage(h, LVM_SETITEMPOSITION, new IntPtr(i), packed) == IntPtr.Zero) throw new Win32Exception("Explorer가 '" + name + "' 아이콘 위치 변경을 거부했습니다.");
        if (written != null) written(name, point);
      }
    });
  }
  internal static string DecodeText(byte[] bytes) {
    return CleanName(Encoding.Unicode.GetString(bytes));
  }
  /// <summary>
  /// Keeps the text before the first NUL and trims trailing whitespace, so "Notes  \0xyz" becomes
  /// "Notes"; a null or empty input gives "".
  /// </summary>
  internal static string CleanName(string value) {
    if (string.IsNullOrEmpty(value)) return "";
    int end = value.IndexOf('\0');
    return (end < 0 ? value : value.Substring(0, end)).TrimEnd();
  }
  /// <summary>
  /// Opens the window's owning process and reserves one 4096-byte read-write block, runs the action
  /// with both handles, then restores the outer lease and closes the handle. If allocation fails,
  /// the process handle is closed before the exception is thrown.
  /// </summary>
  private static void WithProcess(IntPtr window, Action<IntPtr, IntPtr> action) {
    uint owner; GetWindowThreadProcessId(window, out owner);
    IntPtr process = OpenProcess(PROCESS_VM_OPERATION | PROCESS_VM_READ | PROCESS_VM_WRITE | PROCESS_QUERY_INFORMATION, false, owner);
    if (process == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Explorer 아이콘 정보에 접근하지 못했습니다.");
    IntPtr block = VirtualAllocEx(process, IntPtr.Zero, new UIntPtr(4096), MEM_COMMIT | 0x2000, PAGE_READWRITE);
    if (block == IntPtr.Zero) { CloseHandle(process); throw new Win32Exception(Marshal.GetLastWin32Error()); }
    RemoteLease outer = remoteLease, lease = new RemoteLease(); remoteLease = lease;
    try { action(process, block); }
    finally {
      remoteLease = outer;
      // The block is released only when no read timed out; a flagged block is left allocated in
      // Explorer.
      if (!lease.Uncertain) VirtualFreeEx(process, block, UIntPtr.Zero, MEM_RELEASE);
      CloseHandle(process);
    }
  }
  /// <summary>
  /// Marshals the struct through unmanaged memory into a byte array and copies it into the remote
  /// block; the local buffer is always freed.
  /// </summary>
  private static void WriteStruct(IntPtr process, IntPtr remote, LVITEM item, int size) {
    IntPtr local = Marshal.AllocHGlobal(size);
    try {
      Marshal.StructureToPtr(item, local, false);
      byte[] data = new byte[size]; Marshal.Copy(local, data, 0, size); IntPtr written;
      if (!WriteProcessMemory(process, remote, data, data.Length, out written)) throw new Win32Exception(Marshal.GetLastWin32Error());
    } finally { Marshal.FreeHGlobal(local); }
  }

  /// <summary>
  /// Looks for the view host under the Progman window first and otherwise scans top-level WorkerW
  /// windows in order, stopping at the first one that has it, then takes its SysListView32 child
  /// titled FolderView. The exception message here is what IsDesktopUnavailable matches.
  /// </summary>
  private static IntPtr Find() {
    IntPtr progman = FindWindow("Progman", null);
    IntPtr shell = FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
    if (shell == IntPtr.Zero) {
      IntPtr worker = IntPtr.Zero;
      while ((worker = FindWindowEx(IntPtr.Zero, worker, "WorkerW", null)) != IntPtr.Zero) {
        shell = FindWindowEx(worker, IntPtr.Zero, "SHELLDLL_DefView", null); if (shell != IntPtr.Zero) break;
      }
    }
    IntPtr list = shell == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(shell, IntPtr.Zero, "SysListView32", "FolderView");
    if (list == IntPtr.Zero) throw new InvalidOperationException("Windows 바탕화면 아이콘 창을 찾지 못했습니다. Explorer가 실행 중인지 확인하세요.");
    return list;
  }
  /// <summary>
  /// Rejects the auto-arrange style, under which the list view itself would move icons; grid
  /// alignment is not checked.
  /// </summary>
  private static void EnsureManual(IntPtr h) {
    if ((GetWindowLongPtr(h, GWL_STYLE).ToInt64() & LVS_AUTOARRANGE) != 0)
      throw new InvalidOperationException("바탕화면의 '아이콘 자동 정렬'을 먼저 해제하세요. '아이콘을 모눈에 맞춤'은 사용해도 됩니다.");
  }
  private sealed class Scope : IDisposable {
    private readonly Action close; internal Scope(Action close) { this.close = close; }
    public void Dispose() { close(); }
  }
  /// <summary>
  /// Sequential Unicode layout matching the native list-view item; Marshal.SizeOf gives its size
  /// for the current bitness, and pszText must point into the remote block, never into local
  /// memory.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  private struct LVITEM {
    public uint mask; public int iItem, iSubItem; public uint state, stateMask; public IntPtr pszText;
    public int cchTextMax, iImage; public IntPtr lParam; public int iIndent, iGroupId;
    public uint cColumns; public IntPtr puColumns, piColFmt; public int iGroup;
  }
  [StructLayout(LayoutKind.Sequential)] private struct NativeRect { internal int Left, Top, Right, Bottom;
    internal Rectangle Rectangle { get { return Rectangle.FromLTRB(Left, Top, Right, Bottom); } } }
  /// <summary>
  /// Size must be set before GetMonitorInfo is called; Device is a fixed 32-character field, and
  /// bit 1 of Flags marks the primary monitor.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  private struct MonitorInfo { internal int Size; internal NativeRect Monitor, Work; internal uint Flags;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)] internal string Device; }
  private delegate bool MonitorCallback(IntPtr monitor, IntPtr dc, ref NativeRect rect, IntPtr data);
}
}
