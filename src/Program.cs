/*
 * Resolves where settings, icons and backups live, loads and writes the JSON settings, and runs
 * one command-line invocation. SelectDirectory must run first: it records standalone directories
 * in the shared productRoots map, and every other Store path method checks that map through
 * IsStandalone. Loading first checks each field's JSON type with JavaScriptSerializer, then
 * deserializes with DataContractJsonSerializer. Writes go through a temp file that is swapped in.
 * Main parses flags and then chooses one path: self-test, GUI smoke capture, the settings window,
 * or an apply run that syncs files, restores the layout and logs a JSON-line result. The settings
 * window and the apply run each happen under a per-session mutex.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace TorvaRix.IconArrange {
  internal static class Store {
    /// <summary>
    /// Both folder names are compared case-insensitively. For example, C:\X\ETC\IconArrange gives
    /// C:\X\ETC\Settings\IconArrange, and C:\Tools gives C:\Tools\Settings\IconArrange.
    /// </summary>
    internal static string DefaultDirectory(string executableDirectory) {
      DirectoryInfo folder = new DirectoryInfo(Path.GetFullPath(executableDirectory));
      return folder.Name.Equals("IconArrange", StringComparison.OrdinalIgnoreCase) && folder.Parent != null && folder.Parent.Name.Equals("ETC", StringComparison.OrdinalIgnoreCase)
        ? Path.Combine(folder.Parent.FullName, "Settings", "IconArrange")
        : Path.Combine(folder.FullName, "Settings", "IconArrange");
    }
    internal static string ConfigPath(string directory) { return Path.Combine(directory, "IconArrange.json"); }
    internal static string LocalConfigPath(string directory) {
      // standalone 제품은 실행 파일 옆에 저장합니다. 설정파일 복사만으로 같은 ZIP을 다른 기기에서 사용할 수 있어야 합니다.
      return IsStandalone(directory) ? Path.Combine(directory, "IconArrange.standalone.json") : LegacyLocalConfigPath(directory);
    }
    // v1.0.0..v1.1.0 managed/HTA 위치. 이전 관리 버전에서 읽기 호환용으로만 남깁니다.
    private static string LegacyLocalConfigPath(string directory) {
      using (SHA256 sha = SHA256.Create()) {
        // Trailing slashes are trimmed and the path is upper-cased, so "c:\a\" and "C:\A" hash to
        // the same 64-hex-character folder name under LocalApplicationData.
        byte[] bytes = Encoding.UTF8.GetBytes(Path.GetFullPath(directory).TrimEnd('\\', '/').ToUpperInvariant());
        string id = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvaRix", "IconArrange", id, "IconArrange.local.json");
      }
    }
    internal static string SourcePath(string directory) {
      // A standalone directory always reads its standalone file, even before that file exists. A
      // managed directory prefers the per-user local file if it exists, and otherwise reads the
      // shared IconArrange.json.
      return IsStandalone(directory) || File.Exists(LocalConfigPath(directory)) ? LocalConfigPath(directory) : ConfigPath(directory);
    }
    internal static void SaveLocal(string directory, Settings value) { Write(LocalConfigPath(directory), value); }
    // Settings/IconArrange 루트에는 설정 파일만 둡니다. 아이콘과 로컬 보조 자료는 별도 폴더로 분리합니다.
    internal static string Library(string directory) {
      // For standalone directories, ProductRoot is reached only after IsStandalone succeeds, so
      // its dictionary lookup cannot miss here.
      return IsStandalone(directory) ? Path.Combine(ProductRoot(directory), "Assets", "Icons") : Path.Combine(directory, "Icons");
    }
    internal static string Local(string directory) { return Path.Combine(directory, "Runtime"); }
    internal static string Backup(string directory) {
      return IsStandalone(directory) ? Path.Combine(ProductRoot(directory), "Backup") : Path.Combine(directory, "Backup");
    }
    /// <summary>
    /// A standalone load creates no folders. A missing file yields default Settings. A file whose
    /// JSON root is literally null throws, and the file is not touched.
    /// </summary>
    internal static Settings Load(string directory) {
      if (!IsStandalone(directory)) { Directory.CreateDirectory(directory); Directory.CreateDirectory(Library(directory)); }
      string path = SourcePath(directory);
      Settings value; bool emptyIcons = false;
      if (!File.Exists(path)) value = new Settings();
      else value = ReadSettings(path, out emptyIcons);
      if (value == null) throw new InvalidDataException("아이콘 설정 루트가 null입니다. 원본은 변경하지 않습니다.");
      value.Validate();
      // Merge is skipped only when the file holds an explicit empty Icons list. It still runs when
      // the file is absent, or when Icons is missing, null or non-empty.
      if (!emptyIcons) Inventory.Merge(value, directory, true);
      return value;
    }
    /// <summary>
    /// Writes the shared config, whereas SaveLocal writes the per-user or standalone file.
    /// </summary>
    internal static void Save(string directory, Settings value) { Write(ConfigPath(directory), value); }
    private static void Write(string path, Settings value) {
      // Validation runs before any file is created, so settings that fail it never reach disk.
      value.Validate();
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      string temp = path + ".tmp." + Guid.NewGuid().ToString("N");
      try {
        // CreateNew on a GUID-named temp file fails rather than overwrite anything. Flush(true)
        // pushes the bytes to disk before the swap.
        using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
          Serializer().WriteObject(output, value);
          output.Flush(true);
        }
        // Replace keeps the previous content as .bak. The first save has no target yet, so it
        // moves the temp file into place instead.
        if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
        else File.Move(temp, path);
      } finally {
        // The temp file still exists only if serialization, Replace or Move failed, so that
        // partial file is removed.
        if (File.Exists(temp)) File.Delete(temp);
      }
    }
    /// <summary>
    /// Produces the same bytes Write would store, without touching disk.
    /// </summary>
    internal static byte[] Bytes(Settings value) {
      value.Validate();
      using (MemoryStream stream = new MemoryStream()) {
        Serializer().WriteObject(stream, value);
        return stream.ToArray();
      }
    }
    private static Dictionary<string, object> JsonObject(object value) {
      if (!(value is Dictionary<string, object> values)) throw new InvalidDataException("설정 객체 형식을 확인하세요. 원본은 변경하지 않습니다.");
      return values;
    }
    /// <summary>
    /// Each argument is a space-separated list of field names. An absent field always passes. A
    /// present string, list or object field may also be null, but a number or flag field that is
    /// null fails, since null is neither int nor bool. A number that the serializer does not return
    /// as int, such as 1.5, fails as well.
    /// </summary>
    private static void JsonFields(Dictionary<string, object> map, string strings, string numbers,
      string flags, string lists, string maps = "") {
      foreach (string name in strings.Split(' ').Where(x => x.Length > 0)) {
        object field; if (map.TryGetValue(name, out field) && field != null && !(field is string)) throw new InvalidDataException(name + "은 문자열이어야 합니다."); }
      foreach (string name in numbers.Split(' ').Where(x => x.Length > 0)) {
        object field; if (map.TryGetValue(name, out field) && !(field is int)) throw new InvalidDataException(name + "은 정수여야 합니다."); }
      foreach (string name in flags.Split(' ').Where(x => x.Length > 0)) {
        object field; if (map.TryGetValue(name, out field) && !(field is bool)) throw new InvalidDataException(name + "은 true/false여야 합니다."); }
      foreach (string name in lists.Split(' ').Where(x => x.Length > 0)) {
        object field; if (map.TryGetValue(name, out field) && field != null && !(field is IList)) throw new InvalidDataException(name + "은 목록이어야 합니다."); }
      foreach (string name in maps.Split(' ').Where(x => x.Length > 0)) {
        object field; if (map.TryGetValue(name, out field) && field != null && !(field is Dictionary<string, object>)) throw new InvalidDataException(name + "은 객체여야 합니다."); }
    }
    private static Settings ReadSettings(string path, out bool explicitlyEmptyIcons) {
      string text = File.ReadAllText(path);
      // The 64 MiB limit applies only to this pre-check. A root that is not a JSON object is
      // rejected before any field is examined.
      Dictionary<string, object> root = JsonObject(new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.DeserializeObject(text));
      JsonFields(root, "", "Version WaitSeconds", "WaitForLateIcons", "Icons Layouts", "");
      // Set only for a present Icons list with zero items. A missing or null Icons gives false.
      object rawIcons; explicitlyEmptyIcons = root.TryGetValue("Icons", out rawIcons) && rawIcons is IList list && list.Count == 0;
      object iconList;
      if (root.TryGetValue("Icons", out iconList) && iconList is IList icons)
        foreach (object item in icons) JsonFields(JsonObject(item), "Id Name FileName Kind SourceRelative", "", "Enabled", "", "");
      object layoutList; if (root.TryGetValue("Layouts", out layoutList) && layoutList is IList layouts)
        foreach (object item in layouts) {
          Dictionary<string, object> layout = JsonObject(item);
          JsonFields(layout, "DisplayKey SavedUtc", "GridX GridY OriginX OriginY", "", "Positions", "");
          // A layout whose Positions is missing or null skips the per-position checks.
          object rawPositions; if (!layout.TryGetValue("Positions", out rawPositions) || !(rawPositions is IList positions)) continue;
          foreach (object position in positions) JsonFields(JsonObject(position), "Name", "X Y", "", "", "");
        }
      // The same text is deserialized again, so the pre-check only adds field-named errors and
      // does not change what is loaded.
      using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
        return (Settings)Serializer().ReadObject(stream);
    }
    private static DataContractJsonSerializer Serializer() { return new DataContractJsonSerializer(typeof(Settings)); }
    internal static string DisplayKey() {
      // Example result: "\\.\DISPLAY1:0,0,1920x1080:P|\\.\DISPLAY2:1920,0,1280x1024". Screens are
      // sorted by device name, so the string does not depend on enumeration order.
      IEnumerable<string> screens = Screen.AllScreens.OrderBy(s => s.DeviceName, StringComparer.OrdinalIgnoreCase)
        .Select(s => s.DeviceName + ":" + s.Bounds.X + "," + s.Bounds.Y + "," + s.Bounds.Width + "x" + s.Bounds.Height + (s.Primary ? ":P" : ""));
      return string.Join("|", screens);
    }
    // 디바이스 이름은 재부팅·드라이버에 따라 바뀔 수 있으므로 위치와 크기만으로 동일 화면을 판단합니다.
    internal static string DisplayGeometryKey(string displayKey) {
      if (string.IsNullOrWhiteSpace(displayKey)) return "";
      // Cuts each part at its first colon and then re-sorts. The example above becomes
      // "0,0,1920x1080:P|1920,0,1280x1024". A part without a colon is kept whole.
      return string.Join("|", displayKey.Split('|').Select(part => {
        int index = part.IndexOf(':');
        return index >= 0 ? part.Substring(index + 1) : part;
      }).OrderBy(part => part, StringComparer.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Maps a normalized standalone settings directory to its product folder. Only directories
    /// registered by SelectDirectory in this process count as standalone.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> productRoots =
      new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Full path without trailing separators, so "...\IconArrange\" and "...\IconArrange" are the
    /// same key.
    /// </summary>
    private static string Key(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
    internal static bool IsStandalone(string directory) { return directory != null && productRoots.ContainsKey(Key(directory)); }
    private static string ProductRoot(string directory) { return productRoots[Key(directory)]; }
    internal static string SelectDirectory(string executableDirectory, string explicitDirectory, bool standalone, bool managed) {
      // The exception is thrown before anything is registered or removed.
      if (standalone && (managed || explicitDirectory != null)) throw new ArgumentException("--standalone은 --managed 또는 --settings-dir과 함께 사용할 수 없습니다. 관리 경로는 변경하지 않았습니다.");
      DirectoryInfo folder = new DirectoryInfo(Path.GetFullPath(executableDirectory));
      // True when the executable sits in ETC itself or in ETC\IconArrange. In the ETC case,
      // DefaultDirectory still yields ETC\Settings\IconArrange, because the folder is not named
      // IconArrange.
      bool cockpitManaged = folder.Name.Equals("ETC", StringComparison.OrdinalIgnoreCase)
        || (folder.Name.Equals("IconArrange", StringComparison.OrdinalIgnoreCase)
          && folder.Parent != null && folder.Parent.Name.Equals("ETC", StringComparison.OrdinalIgnoreCase));
      if (!standalone && (explicitDirectory != null || managed || cockpitManaged)) {
        string value = explicitDirectory == null ? DefaultDirectory(folder.FullName) : Path.GetFullPath(explicitDirectory);
        // Removing the key makes this directory managed even if an earlier call registered it as
        // standalone.
        productRoots.TryRemove(Key(value), out string ignored);
        return value;
      }
      // Reached with --standalone, or with no flags outside ETC. The executable folder becomes the
      // product root, so icons go under Assets\Icons and backups under Backup beside the
      // executable.
      string directory = Path.Combine(folder.FullName, "Settings", "IconArrange");
      productRoots[Key(directory)] = folder.FullName;
      return directory;
    }
    internal static string PreviousLocations(string directory) {
      // For standalone directories, lists one per line the legacy local file, shared config, Icons
      // and Backup paths that the managed layout would use for the same product folder.
      if (!IsStandalone(directory)) return ConfigPath(directory);
      string root = DefaultDirectory(ProductRoot(directory));
      return LegacyLocalConfigPath(root) + Environment.NewLine + ConfigPath(root) +
        Environment.NewLine + Path.Combine(root, "Icons") + Environment.NewLine + Path.Combine(root, "Backup");
    }
  }
  internal static class Program {
    internal const string Version = "1.1.4";
    internal static string DisplayVersion {
      get { return Program.Version + " · Build " + DevelopmentBuild; }
    }
    internal const int DevelopmentBuild = 8;
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
    [STAThread]
    private static int Main(string[] args) {
      string dir = null; bool settings = false, standalone = false, managed = false;
      string selfTestDir = null, guiSmokeDir = null;
      try {
        // Options taking a value read args[++i]. A trailing option without a value throws
        // IndexOutOfRangeException, which the catch turns into exit 1. "--apply" is accepted but
        // changes nothing, since applying is the default.
        for (int i = 0; i < args.Length; i++) {
          switch (args[i]) {
            case "--apply": break;
            case "--settings": settings = true; break;
            case "--standalone": standalone = true; break;
            case "--managed": managed = true; break;
            case "--settings-dir": dir = Path.GetFullPath(args[++i]); break;
            case "--self-test": selfTestDir = Path.GetFullPath(args[++i]); break;
            case "--gui-smoke": guiSmokeDir = Path.GetFullPath(args[++i]); settings = true; break;
            default: throw new ArgumentException("지원하지 않는 옵션: " + args[i]);
          }
        }
        // Self-test runs before directory selection, so the flag conflicts checked in
        // SelectDirectory are not checked here.
        if (selfTestDir != null) { Tests.Run(selfTestDir); return 0; }
        dir = Store.SelectDirectory(AppDomain.CurrentDomain.BaseDirectory, dir, standalone, managed);
        if (guiSmokeDir != null) {
          // --gui-smoke는 관리 경로를 만지지 않도록 전용 standalone-style 임시 경로를 사용합니다.
          Directory.CreateDirectory(guiSmokeDir);
          // The first selection still runs and can throw. Its result is then replaced by a
          // standalone directory rooted at guiSmokeDir\Product, which keeps the smoke run away
          // from real settings.
          dir = Store.SelectDirectory(Path.Combine(guiSmokeDir, "Product"), null, true, false);
          Directory.CreateDirectory(Store.Library(dir));
          // 샘플 6개 이내를 사용하면 가벼운 하단/스크롤바 회귀가 화면에 드러나지 않습니다.
          for (int i = 1; i <= 24; i++)
            File.WriteAllText(Path.Combine(Store.Library(dir), "검사 샘플 " + i.ToString("00") + ".url"),
              "[InternetShortcut]\r\nURL=https://example.com/\r\n");
          Application.EnableVisualStyles();
          Application.SetCompatibleTextRenderingDefault(false);
          using (SettingsForm form = new SettingsForm(dir)) {
            form.Show();
            // Pending window messages are processed so the form is laid out and painted before
            // DrawToBitmap captures it.
            Application.DoEvents();
            form.PerformLayout();
            form.VerifyLocalSaveForSmoke();
            using (Bitmap shot = new Bitmap(form.Width, form.Height))
            { form.DrawToBitmap(shot, new Rectangle(0, 0, form.Width, form.Height)); shot.Save(Path.Combine(guiSmokeDir, "IconArrange.png"), System.Drawing.Imaging.ImageFormat.Png); }
            form.CaptureTabsForSmoke(guiSmokeDir);
            form.Close();
          }
          return 0;
        }
        // cockpit 중복 방지 표준은 세션 전역 named mutex입니다. Windows/.NET에 system-wide 고유 암묵 Singleton은 없습니다.
        if (Process.GetCurrentProcess().SessionId == 0 && Environment.OSVersion.Platform == PlatformID.Win32NT) throw new InvalidOperationException("로그인 사용자 세션에서 실행해야 합니다.");
        // Separate mutexes for "Settings" and "Apply" let one settings window and one apply run
        // coexist, while blocking a second copy of either.
        using (WorkLease work = TryLock(settings ? "Settings" : "Apply")) {
          if (work == null) { if (settings) FocusSettings(); return 3; }
          if (settings) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SettingsForm(dir));
            return 0;
          }
          Settings value = Store.Load(dir);
          Log(dir, "실행 시작 · 화면=" + Store.DisplayKey() + " · 저장 배치=" + value.Layouts.Count + "개 · 대기=" + (value.WaitForLateIcons ? value.WaitSeconds + "초" : "사용 안 함"), "시작", "선택 아이콘과 저장 위치 확인을 시작합니다.");
          SyncResult sync = DesktopFiles.Apply(value, dir);
          LayoutApplyResult layout = DesktopLayoutEngine.Restore(value);
          // 원본 누락 또는 파일 처리 실패가 있으면 실제 배치가 고르더라도 완료로 표시하지 않습니다.
          string outcome = !layout.Complete || layout.Applied == 0 ? (layout.Verified > 0 ? "일부완료" : "확인대기") : (sync.Missing > 0 || sync.Messages.Count > 0) ? "일부완료" : "완료";
          Log(dir, sync + Environment.NewLine + layout, outcome, "아이콘 위치 " + layout.Verified + "개 확인, " + layout.Pending.Count + "개 확인대기. " + (outcome == "확인대기" ? "저장 위치와 원본 아이콘을 확인하세요." : "파일 처리와 실제 위치 확인을 구분합니다.") + (layout.Match.StartsWith("없음", StringComparison.Ordinal) ? "" : " 경과 " + UserDisplay.Elapsed(TimeSpan.FromSeconds(layout.ElapsedSeconds))));
          return layout.Complete ? 0 : 2;
        }
      } catch (Exception error) {
        // 원격 세션에서는 MessageBox가 사용자 보이지 않을 수 있습니다. 로그를 우선합니다.
        try { Log(dir, "오류: " + error, "실패", "아이콘 정렬 작업을 진행하지 못했습니다. 로그의 자세히보기에서 이유와 원본·저장 위치를 확인하세요."); } catch { }
        if (settings) MessageBox.Show("아이콘 정렬 작업을 진행하지 못했습니다. 로그의 자세히보기에서 이유를 확인하세요.", "아이콘 정렬", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 1;
      }
    }
    internal static WorkLease TryLock(string role) {
      // The "Local\" prefix scopes the mutex to the current logon session. The caller takes
      // ownership of the returned lease and must dispose it.
      Mutex mutex = new Mutex(false, @"Local\SU.Solution.IconArrange." + role);
      try {
        // WaitOne(0) polls without blocking. When it fails, the handle is disposed and null is
        // returned.
        if (mutex.WaitOne(0)) return new WorkLease(mutex);
      } catch (AbandonedMutexException) {
        // 이전 인스턴스가 비정상 종료되었습니다. OS가 잠금을 회수한 것이므로 중단하지 않고 동일 작업만 계속합니다.
        return new WorkLease(mutex);
      }
      mutex.Dispose(); return null;
    }
    internal sealed class WorkLease : IDisposable {
      private readonly Mutex mutex;
      internal WorkLease(Mutex mutex) { this.mutex = mutex; }
      /// <summary>
      /// Releases and closes on the thread that acquired the mutex. Main disposes the lease inside
      /// its using block on that same thread.
      /// </summary>
      public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
    }
    internal static void Log(string directory, string text, string state = "진행", string message = null) {
      // 원본이 있는 설정 폴더에서 실행하면 사용자 동의 없이 그 폴더에 로그를 남길 수 있으므로 실행 파일 폴더에 기록합니다.
      string folder = AppDomain.CurrentDomain.BaseDirectory;
      Directory.CreateDirectory(folder);
      string log = Path.Combine(folder, "IconArrange.log");
      // Once the log exceeds 128 KiB, any older .1 file is deleted and the current log becomes .1,
      // so at most two log files exist.
      if (File.Exists(log) && new FileInfo(log).Length > 128 * 1024) {
        string old = log + ".1";
        if (File.Exists(old)) File.Delete(old);
        File.Move(log, old);
      }
      // When no message is given, the first non-blank line of text becomes the summary.
      File.AppendAllText(log, UserDisplay.Record(DateTimeOffset.UtcNow, state, message ?? UserDisplay.Summary(text), text) + Environment.NewLine);
    }
    private static void FocusSettings() {
      string title = "아이콘 정렬 · ";
      // Looks at other processes with the same executable name whose main window title starts with
      // the settings title. It restores and foregrounds the first match; errors from one process,
      // such as it exiting meanwhile, are swallowed.
      foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Application.ExecutablePath)))
        using (process) try {
          if (process.Id != Process.GetCurrentProcess().Id && process.MainWindowHandle != IntPtr.Zero && process.MainWindowTitle.StartsWith(title, StringComparison.Ordinal)) {
            // 최소화되었거나 비활성 작업 영역에 있어도 모든 content tab을 가진 기존 설정창을 복원합니다.
            ShowWindow(process.MainWindowHandle, /*SW_RESTORE*/9); SetForegroundWindow(process.MainWindowHandle); break;
          }
        } catch { }
    }
  }
  internal static class UserDisplay {
    internal static string Elapsed(TimeSpan value) {
      // TotalMinutes includes hours and is truncated. For example, 125.7 s gives "2분 5초", 45 s
      // gives "45초", and 3725 s gives "62분 5초".
      int minutes = (int)value.TotalMinutes;
      return minutes > 0 ? minutes + "분 " + value.Seconds + "초" : value.Seconds + "초";
    }
    internal static string Summary(string text) {
      // Returns the first non-blank trimmed line. Null or all-blank text gives "".
      return (text ?? "").Split('\r', '\n').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0) ?? "";
    }
    // One JSON object per line; details keeps the whole multi-line text for the log's 자세히보기.
    internal static string Record(DateTimeOffset time, string state, string message, string text) {
      // The time is written in round-trip ISO 8601 UTC, and the serializer escapes line breaks in
      // details, so each record stays on one line.
      return new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "time", time.UtcDateTime.ToString("o") }, { "state", state }, { "message", message }, { "details", text } });
    }
  }
}
