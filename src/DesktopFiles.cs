/*
 * Keeps a settings list of desktop icons in step with the files and shell flags on the Windows
 * desktop. Inventory.Merge adds the built-in shortcuts that are available and every shortcut file
 * found under the library folder, drops library entries whose file has gone, and sorts the list.
 * DesktopFiles.Apply then walks that list. It moves disabled or unavailable icons into a backup
 * folder, and it keeps enabled ones in place, moves them back from backup, creates them through
 * WScript.Shell or copies them from the library, counting each outcome in a SyncResult. The
 * this-pc and recycle-bin entries are registry visibility flags handled by NativeShellIcons rather
 * than files, and ShellRefresh asks Explorer to reread the desktop folders after changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorvaRix.IconArrange
{
    /// <summary>
    /// Fixed catalogue of built-in icons, the rules deciding when the game-folder ones are offered,
    /// and the merge that folds them and the library files into the settings.
    /// </summary>
    static class Inventory
    {
        /// <summary>
        /// Both this file and the ini below must exist before either game-folder shortcut counts as
        /// available.
        /// </summary>
        internal const string ApplyExePath = @"C:\Windows\apply.exe";
        internal const string ApplyIniPath = @"C:\Windows\Temp\Apply.ini";
        internal const string SsdGameFolder = @"D:\Gamez";
        internal const string ServerGameFolder = @"G:\Gamez";
        /// <summary>
        /// Any one of these folders existing makes the SSD shortcut available, yet FolderTarget
        /// always points that shortcut at SsdGameFolder.
        /// </summary>
        internal static readonly string[] SsdGameFolderSignals =
            { @"D:\Gamez", @"E:\Gamez", @"F:\Gamez" };
        /// <summary>
        /// Templates only: Merge clones them into the settings, so Enabled here is just the default
        /// for an entry added for the first time.
        /// </summary>
        internal static readonly ManagedIcon[] BuiltIns =
        {
            new ManagedIcon { Id="builtin:sound", Name="사운드 설정", FileName="사운드 설정.lnk", Kind="Windows", Enabled=true },
            new ManagedIcon { Id="builtin:mouse", Name="마우스 설정", FileName="마우스 설정.lnk", Kind="Windows", Enabled=true },
            new ManagedIcon { Id="builtin:keyboard", Name="키보드 설정", FileName="키보드 설정.lnk", Kind="Windows", Enabled=true },
            new ManagedIcon { Id="builtin:this-pc", Name="내 PC", FileName="내 PC.lnk", Kind="Windows 시스템", Enabled=false },
            new ManagedIcon { Id="builtin:recycle-bin", Name="휴지통", FileName="휴지통.lnk", Kind="Windows 시스템", Enabled=true },
            new ManagedIcon { Id="builtin:ssd-games", Name="SSD게임폴더열기", FileName="SSD게임폴더열기.lnk", Kind="게임 폴더", Enabled=true },
            new ManagedIcon { Id="builtin:server-games", Name="서버게임폴더열기", FileName="서버게임폴더열기.lnk", Kind="게임 폴더", Enabled=true }
        };
        /// <summary>
        /// Production overload wired to the real file system and to the registry-backed visibility
        /// check for the shell icons.
        /// </summary>
        internal static void Merge(Settings settings, string directory, bool preserveMissing = false)
        {
            Merge(settings, directory, File.Exists, Directory.Exists, NativeShellIcons.IsVisible,
                preserveMissing);
        }
        /// <summary>
        /// Overload with injectable checks. It adds missing available built-ins, lists the library,
        /// prunes vanished library entries unless preserveMissing is set, adds new library files
        /// and re-sorts, replacing settings.Icons with a new list.
        /// </summary>
        internal static void Merge(Settings settings, string directory, Func<string, bool> fileExists,
            Func<string, bool> directoryExists, Func<string, bool> shellVisible = null,
            bool preserveMissing = false)
        {
            // Ids are matched ignoring case; ToDictionary throws if the settings already hold two
            // ids that differ only by case.
            var by = settings.Icons.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
            // This loop only adds: a built-in that is now unavailable keeps any entry it already
            // has in the settings.
            foreach (var icon in BuiltIns.Where(x => IsAvailable(x.Id, fileExists, directoryExists)))
            {
                ManagedIcon existing;
                if (!by.TryGetValue(icon.Id, out existing))
                {
                    existing = Clone(icon);
                    // A newly added shell icon takes the desktop's current visibility instead of
                    // the template default, so the first Apply does not flip it.
                    if (IsNativeShell(existing.Id) && shellVisible != null)
                        existing.Enabled = shellVisible(existing.Id);
                    settings.Icons.Add(existing);
                }
                // 기본 제공 아이콘은 설정의 표시 여부를 유지한다.
            }
            string root = Store.Library(directory);
            // In standalone mode the library folder is not created, and a missing folder yields an
            // empty file list below.
            if (!Store.IsStandalone(directory)) Directory.CreateDirectory(root);
            string[] files = Directory.Exists(root)
                ? Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Where(Supported).ToArray()
                : new string[0];
            // Ids are the path relative to the library root with forward slashes; for root
            // C:\x\Library and file C:\x\Library\Games\a.lnk, rel is Games\a.lnk and the id is
            // library:Games/a.lnk.
            var libraryIds = new HashSet<string>(files.Select(path =>
                "library:" + path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/')),
                StringComparer.OrdinalIgnoreCase);
            // With preserveMissing, entries whose library file is gone stay listed, and Apply
            // reports them as missing unless a desktop or backup copy exists.
            if (!preserveMissing)
                settings.Icons.RemoveAll(x => x.Id.StartsWith("library:", StringComparison.OrdinalIgnoreCase) && !libraryIds.Contains(x.Id));
            by = settings.Icons.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
            foreach (string path in files)
            {
                string rel = path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string id = "library:" + rel.Replace('\\', '/');
                // Entries already in the settings keep their name and Enabled choice; only unseen
                // files are added, enabled, named after the file without extension.
                if (!by.ContainsKey(id))
                    settings.Icons.Add(new ManagedIcon { Id = id, Name = Path.GetFileNameWithoutExtension(path), FileName = Path.GetFileName(path), Kind = "보관 아이콘", SourceRelative = rel, Enabled = true });
            }
            // Only Kind exactly "Windows" (sound, mouse, keyboard) sorts first; every other kind,
            // including "Windows 시스템", follows, and each group is ordered by name ignoring case.
            settings.Icons = settings.Icons.OrderBy(x => x.Kind == "Windows" ? 0 : 1)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        internal static bool IsBuiltIn(string id)
        {
            return id != null && id.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase);
        }
        internal static bool IsNativeShell(string id)
        {
            return id == "builtin:this-pc" || id == "builtin:recycle-bin";
        }
        /// <summary>
        /// The two game-folder shortcuts, the only built-ins whose availability depends on the
        /// machine.
        /// </summary>
        internal static bool IsConditionalBuiltIn(string id)
        {
            return id == "builtin:ssd-games" || id == "builtin:server-games";
        }
        internal static bool IsAvailable(string id)
        {
            return IsAvailable(id, File.Exists, Directory.Exists);
        }
        /// <summary>
        /// Ids that are not game-folder built-ins are always available. For builtin:ssd-games with
        /// both apply files present and only E:\Gamez existing, the result is true;
        /// builtin:server-games needs G:\Gamez itself.
        /// </summary>
        internal static bool IsAvailable(string id, Func<string, bool> fileExists,
            Func<string, bool> directoryExists)
        {
            if (!IsConditionalBuiltIn(id)) return true;
            if (!fileExists(ApplyExePath) || !fileExists(ApplyIniPath)) return false;
            return id == "builtin:ssd-games"
                ? SsdGameFolderSignals.Any(directoryExists)
                : directoryExists(ServerGameFolder);
        }
        /// <summary>
        /// Returns null for every id except the two game folders; CreateBuiltIn uses that null to
        /// pick the other target branches.
        /// </summary>
        internal static string FolderTarget(string id)
        {
            if (id == "builtin:ssd-games") return SsdGameFolder;
            if (id == "builtin:server-games") return ServerGameFolder;
            return null;
        }
        /// <summary>
        /// Only .lnk, .url and .appref-ms count, compared ignoring case; a path with no extension
        /// gives an empty string and is rejected.
        /// </summary>
        internal static bool Supported(string path)
        {
            string extension = Path.GetExtension(path);
            return extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase) || extension.Equals(".url", StringComparison.OrdinalIgnoreCase) || extension.Equals(".appref-ms", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A fresh object, so later edits to the settings entry never change the shared BuiltIns
        /// template.
        /// </summary>
        private static ManagedIcon Clone(ManagedIcon x)
        {
            return new ManagedIcon { Id = x.Id, Name = x.Name, FileName = x.FileName, Kind = x.Kind, SourceRelative = x.SourceRelative, Enabled = x.Enabled };
        }
    }
    /// <summary>
    /// Per-run counters from Apply, plus one message per icon whose source could not be found.
    /// </summary>
    sealed class SyncResult
    {
        internal int Restored, BackedUp, Existing, Missing;
        internal readonly List<string> Messages = new List<string>();
        public override string ToString() { return "아이콘 동기화: 복원 " + Restored + "개, 백업 " + BackedUp + "개, 유지 " + Existing + "개, 원본 없음 " + Missing + "개" + (Messages.Count == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, Messages)); }
    }
    /// <summary>
    /// Places, restores or hides desktop icons according to the merged settings.
    /// </summary>
    static class DesktopFiles
    {
        /// <summary>
        /// Uses the current user's desktop, the all-users desktop and the store's backup folder,
        /// and lets built-in shortcuts be created.
        /// </summary>
        internal static SyncResult Apply(Settings settings, string directory)
        {
            return Apply(settings, directory,
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Store.Backup(directory), true);
        }
        /// <summary>
        /// When createBuiltIns is false, a built-in with no desktop or backup copy falls through to
        /// the library step; its null SourceRelative makes the path the library folder itself,
        /// which File.Exists rejects, so it is counted missing.
        /// </summary>
        internal static SyncResult Apply(Settings settings, string directory, string userDesktop,
            string commonDesktop, string backupRoot, bool createBuiltIns,
            Func<string, bool> builtInAvailable = null, Action<string, bool> setNativeShell = null)
        {
            var result = new SyncResult();
            Directory.CreateDirectory(userDesktop);
            Directory.CreateDirectory(backupRoot);
            // Only enabled icons are checked, because two of them sharing a file name would land
            // on the same desktop path; the throw happens before any file is touched.
            var duplicate = settings.Icons.Where(x => x.Enabled).GroupBy(x => x.FileName, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null) throw new IOException("같은 파일명의 아이콘이 둘 이상 선택되었습니다: " + duplicate.Key);
            foreach (var icon in settings.Icons)
            {
                string desktopFile = Path.Combine(userDesktop, icon.FileName);
                string commonFile = string.IsNullOrWhiteSpace(commonDesktop) ? null : Path.Combine(commonDesktop, icon.FileName);
                // Shell icons: stray shortcut files with their name go to backup, the registry
                // flag is set to match Enabled, and the icon counts as existing either way.
                if (Inventory.IsNativeShell(icon.Id))
                {
                    BackupIfPresent(desktopFile, Path.Combine(backupRoot, "User", icon.FileName), result);
                    if (commonFile != null)
                        BackupIfPresent(commonFile, Path.Combine(backupRoot, "Common", icon.FileName), result);
                    (setNativeShell ?? NativeShellIcons.SetVisible)(icon.Id, icon.Enabled);
                    result.Existing++;
                    continue;
                }
                // Only the game-folder built-ins are rechecked here; every other icon is treated
                // as available.
                bool available = Inventory.IsConditionalBuiltIn(icon.Id)
                    ? (builtInAvailable ?? Inventory.IsAvailable)(icon.Id)
                    : true;
                // Disabled or unavailable icons are moved off both desktops into the User and
                // Common subfolders of the backup root.
                if (!icon.Enabled || !available)
                {
                    BackupIfPresent(desktopFile, Path.Combine(backupRoot, "User", icon.FileName), result);
                    if (commonFile != null)
                        BackupIfPresent(commonFile, Path.Combine(backupRoot, "Common", icon.FileName), result);
                    continue;
                }
                // A file already present is kept and counted as existing; a game-folder shortcut
                // is rewritten over it (the user copy if present, else the common one) so its
                // target and icon stay current.
                if (File.Exists(desktopFile) || (commonFile != null && File.Exists(commonFile))) { if (Inventory.IsConditionalBuiltIn(icon.Id) && createBuiltIns) CreateBuiltIn(icon.Id, File.Exists(desktopFile) ? desktopFile : commonFile); result.Existing++; continue; }
                string userBackup = Path.Combine(backupRoot, "User", icon.FileName);
                string commonBackup = Path.Combine(backupRoot, "Common", icon.FileName);
                // Restore order is user backup, then common backup, then a new built-in, then a
                // library copy; moving a backup consumes it, so it cannot be restored twice.
                if (File.Exists(userBackup)) { Directory.CreateDirectory(Path.GetDirectoryName(desktopFile)); File.Move(userBackup, desktopFile); result.Restored++; continue; }
                if (commonFile != null && File.Exists(commonBackup)) { Directory.CreateDirectory(Path.GetDirectoryName(commonFile)); File.Move(commonBackup, commonFile); result.Restored++; continue; }
                if (Inventory.IsBuiltIn(icon.Id) && createBuiltIns) { CreateBuiltIn(icon.Id, desktopFile); result.Restored++; continue; }
                string library = Path.Combine(Store.Library(directory), icon.SourceRelative ?? "");
                // The library original is copied, not moved; the no-overwrite copy cannot collide
                // because the desktop file was shown absent above.
                if (File.Exists(library)) { File.Copy(library, desktopFile, false); result.Restored++; continue; }
                result.Missing++; result.Messages.Add("원본 없음: " + icon.Name);
            }
            // Explorer is notified only when files were moved, created or copied; shell icon
            // changes refresh on their own inside SetVisible.
            if (result.Restored > 0 || result.BackedUp > 0)
            {
                ShellRefresh.Directory(userDesktop);
                if (!string.IsNullOrWhiteSpace(commonDesktop)) ShellRefresh.Directory(commonDesktop);
            }
            return result;
        }
        /// <summary>
        /// Moves a desktop file into backup. If the backup slot is taken by an identical file the
        /// source is just deleted; otherwise it is saved beside it as name-yyyyMMdd-HHmmssfff plus
        /// the original extension. Both cases increment BackedUp.
        /// </summary>
        static void BackupIfPresent(string source, string destination, SyncResult result)
        {
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            if (File.Exists(destination))
            {
                if (Same(source, destination)) File.Delete(source);
                else File.Move(source, Path.Combine(Path.GetDirectoryName(destination), Path.GetFileNameWithoutExtension(destination) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + Path.GetExtension(destination)));
            }
            else File.Move(source, destination);
            result.BackedUp++;
        }
        /// <summary>
        /// Byte-for-byte comparison after a length check; with equal lengths both streams reach -1
        /// together, which ends the loop as equal.
        /// </summary>
        static bool Same(string left, string right)
        {
            var a = new FileInfo(left); var b = new FileInfo(right);
            if (a.Length != b.Length) return false;
            using (var first = File.OpenRead(left)) using (var second = File.OpenRead(right)) { int x; do { x = first.ReadByte(); int y = second.ReadByte(); if (x != y) return false; } while (x >= 0); return true; }
        }
        /// <summary>
        /// Writes a .lnk at path through the late-bound WScript.Shell COM object, replacing any
        /// file already there; it throws if that ProgID is not registered.
        /// </summary>
        static void CreateBuiltIn(string id, string path)
        {
            Type shell = Type.GetTypeFromProgID("WScript.Shell");
            if (shell == null) throw new InvalidOperationException("Windows 바로가기 생성 기능을 사용할 수 없습니다.");
            object shellObject = null, shortcut = null;
            try
            {
                shellObject = Activator.CreateInstance(shell);
                shortcut = shell.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shellObject, new object[] { path });
                Type type = shortcut.GetType();
                string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string targetFolder = Inventory.FolderTarget(id);
                // Game folders and the two shell icons open through explorer.exe; the settings
                // shortcuts go through control.exe.
                bool shell32Target = targetFolder != null || id == "builtin:this-pc"
                    || id == "builtin:recycle-bin";
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string target = shell32Target
                    ? Path.Combine(windows, "explorer.exe")
                    : Path.Combine(system, "control.exe");
                type.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, shortcut,
                    new object[] { target });
                // Any id not matched earlier, including builtin:keyboard, falls to the "keyboard"
                // argument.
                string arguments = targetFolder != null ? "\"" + targetFolder + "\""
                    : id == "builtin:this-pc" ? "shell:MyComputerFolder"
                    : id == "builtin:recycle-bin" ? "shell:RecycleBinFolder"
                    : id == "builtin:sound" ? "mmsys.cpl" : id == "builtin:mouse" ? "main.cpl" : "keyboard";
                type.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, shortcut,
                    new object[] { arguments });
                type.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null,
                    shortcut, new object[] { targetFolder != null || shell32Target ? windows : system });
                // Game folders use an icon file extracted to disk; the shell icons use the
                // registry DefaultIcon with a shell32.dll index as fallback; sound uses mmsys.cpl,
                // and mouse and keyboard share main.cpl.
                string icon = targetFolder != null ? EnsureGameIcon(id) + ",0"
                    : id == "builtin:this-pc"
                        ? SystemShellIcon(@"CLSID\{20D04FE0-3AEA-1069-A2D8-08002B30309D}\DefaultIcon",
                            Path.Combine(system, "shell32.dll") + ",15")
                    : id == "builtin:recycle-bin"
                        ? SystemShellIcon(@"CLSID\{645FF040-5081-101B-9F08-00AA002F954E}\DefaultIcon",
                            Path.Combine(system, "shell32.dll") + ",31")
                    : Path.Combine(system, id == "builtin:sound" ? "mmsys.cpl,0" : "main.cpl,0");
                type.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, shortcut,
                    new object[] { icon });
                type.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
            }
            finally
            {
                // COM references are released even when a property call throws part way.
                if (shortcut != null && System.Runtime.InteropServices.Marshal.IsComObject(shortcut))
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
                if (shellObject != null && System.Runtime.InteropServices.Marshal.IsComObject(shellObject))
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shellObject);
            }
        }
        /// <summary>
        /// Reads the default value of an HKEY_CLASSES_ROOT key, strips surrounding quotes and
        /// expands environment variables; a missing key, empty value or any exception returns the
        /// fallback.
        /// </summary>
        static string SystemShellIcon(string registryPath, string fallback)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(registryPath))
                {
                    string value = key == null ? null
                        : Convert.ToString(key.GetValue(null));
                    if (!string.IsNullOrWhiteSpace(value))
                        return Environment.ExpandEnvironmentVariables(value.Trim('"'));
                }
            }
            catch { }
            return fallback;
        }
        /// <summary>
        /// Extracts the embedded .ico for a game folder into BuiltinIcons beside the executable and
        /// returns its path; the file is rewritten only when its SHA-256 differs from the resource.
        /// </summary>
        static string EnsureGameIcon(string id)
        {
            string file = id == "builtin:ssd-games" ? "ssd-games.ico"
                : id == "builtin:server-games" ? "server-games.ico" : null;
            if (file == null) throw new ArgumentException("게임 폴더 아이콘 종류를 확인하세요.", "id");
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BuiltinIcons");
            string target = Path.Combine(folder, file);
            string resource = "TorvaRix.IconArrange.Assets." + file;
            // A missing manifest resource raises IOException instead of a null stream reaching
            // CopyTo.
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(resource)
                ?? throw new IOException("내장 게임 폴더 아이콘을 찾을 수 없습니다: " + file))
            using (var source = new MemoryStream())
            {
                stream.CopyTo(source);
                byte[] bytes = source.ToArray();
                bool current = false;
                if (File.Exists(target))
                    using (var input = File.OpenRead(target))
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                        current = sha.ComputeHash(input).SequenceEqual(sha.ComputeHash(bytes));
                if (!current)
                {
                    Directory.CreateDirectory(folder);
                    // Writing to a uniquely named temporary file first means a partly written icon
                    // never sits at the target path.
                    var temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
                    File.WriteAllBytes(temporary, bytes);
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(temporary, target);
                }
            }
            return target;
        }
    }
    /// <summary>
    /// Shows or hides the this-pc and recycle-bin desktop icons through the per-user
    /// HideDesktopIcons values, where 0 means shown and 1 hidden.
    /// </summary>
    static class NativeShellIcons
    {
        const string NewStartPanel = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";
        const string ClassicStartMenu = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\ClassicStartMenu";
        const string ThisPc = "{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
        const string RecycleBin = "{645FF040-5081-101B-9F08-00AA002F954E}";
        /// <summary>
        /// NewStartPanel wins over ClassicStartMenu; when neither holds a value, the recycle bin
        /// counts as visible and this-pc as hidden. Any other id returns false.
        /// </summary>
        internal static bool IsVisible(string id)
        {
            string classId = Clsid(id);
            if (classId == null) return false;
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(NewStartPanel))
            {
                object value = key == null ? null : key.GetValue(classId);
                if (value != null) return Convert.ToInt32(value) == 0;
            }
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClassicStartMenu))
            {
                object value = key == null ? null : key.GetValue(classId);
                if (value != null) return Convert.ToInt32(value) == 0;
            }
            return id == "builtin:recycle-bin";
        }
        /// <summary>
        /// Writes the same value under both keys so they cannot disagree, then refreshes both
        /// desktops; ids without a class id are ignored.
        /// </summary>
        internal static void SetVisible(string id, bool visible)
        {
            string classId = Clsid(id);
            if (classId == null) return;
            Set(NewStartPanel, classId, visible);
            Set(ClassicStartMenu, classId, visible);
            ShellRefresh.Desktop();
        }
        static void Set(string path, string clsid, bool visible)
        {
            // CreateSubKey opens the key for writing, creating it when absent.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path))
            {
                if (key == null) throw new IOException("Windows 시스템 바탕화면 아이콘 설정을 열 수 없습니다.");
                key.SetValue(clsid, visible ? 0 : 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }
        static string Clsid(string id)
        {
            if (id == "builtin:this-pc") return ThisPc;
            if (id == "builtin:recycle-bin") return RecycleBin;
            return null;
        }
    }
    static class ShellRefresh
    {
        /// <summary>
        /// Update-directory event for a wide-string path, with the flush flag so the call returns
        /// only after the notification is handled.
        /// </summary>
        const uint SHCNE_UPDATEDIR = 0x00001000, SHCNF_PATHW = 0x0005, SHCNF_FLUSH = 0x1000;
        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern void SHChangeNotify(uint eventId, uint flags, string item1, IntPtr item2);
        /// <summary>
        /// Blank paths are skipped, which covers a desktop folder the system does not report.
        /// </summary>
        internal static void Directory(string path) { if (!string.IsNullOrWhiteSpace(path)) SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW | SHCNF_FLUSH, path, IntPtr.Zero); }
        internal static void Desktop() { Directory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); Directory(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)); }
    }
    /// <summary>
    /// Summary of an icon position restore; only its text form is defined here.
    /// </summary>
    sealed class LayoutApplyResult
    {
        internal int Applied, Verified, Relocated, Attempts, ElapsedSeconds;
        internal bool Complete;
        internal bool SpacingVerified;
        internal bool SpacingAdjusted;
        internal string Match = "없음";
        internal List<string> Pending = new List<string>();
        internal string SavedUtc = "";
        internal string Environment = "";
        public override string ToString()
        {
            // Pending icons are listed only up to the first eight, and the elapsed time is shown
            // via UserDisplay.Elapsed.
            return "위치 복원: 적용 " + Applied + "개 · 확인 " + Verified + "개 · 자리 비움 " + Relocated + "개 · 시도 " + Attempts + "회 · 배치 " + Match +
                (string.IsNullOrWhiteSpace(SavedUtc) ? "" : " · 저장 " + SavedUtc) +
                (Complete ? " · 완료" : " · 확인대기 (" + string.Join(", ", Pending.Take(8)) + ")") +
                " · 간격 " + (SpacingVerified ? "확인" : "미확인") +
                (SpacingAdjusted ? " · 비영구 live 보정" : "") +
                " · " + Environment + " · " + UserDisplay.Elapsed(TimeSpan.FromSeconds(ElapsedSeconds));
        }
    }
}
