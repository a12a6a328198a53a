/*
 * Saves icon-arrangement settings to servers through an external launcher process, and checks that
 * flow against scripted replies. ServerSettings packs the icon library and the settings JSON into
 * a file list, then opens a line-based JSON session with ETCLauncher over redirected stdin and
 * stdout. It sends one "apply" request tagged with a fresh request ID, then only "apply-status"
 * queries for that same ID, until a reply proves the save finished or was never accepted. A
 * one-slot semaphore lets one save or query run at a time, and a transport or parsing failure
 * drops the connection but keeps the pending ID. ServerSaveTests drives the same class through an
 * injected exchange delegate instead of a process, and writes a pass marker file when every check
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorvaRix.IconArrange
{
    /// <summary>
    /// Each scenario builds a fresh ServerSettings around a delegate that plays the launcher, so no
    /// process is ever started.
    /// </summary>
    internal static class ServerSaveTests
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Throws rather than returns, so the first failed expectation aborts RunAsync and Run
        /// never writes its marker file.
        /// </summary>
        static void Check(bool accepted, string name) { if (!accepted) throw new Exception("FAIL editor session: " + name); }
        /// <summary>
        /// Builds a launcher-style reply with two server entries whose success flags all equal
        /// success; with success false, a "saved" reply fails the all-servers check in
        /// ExchangeReply and is downgraded to unknown.
        /// </summary>
        static string Reply(string status, string id, bool success = true)
        {
            return Json.Serialize(new { status = status, requestId = id, message = "fake " + status,
                servers = new[] {
                    new { server = "server-1", success = success, message = "first", connectedAddress = "192.0.2.1" },
                    new { server = "server-2", success = success, message = "second", connectedAddress = "192.0.2.2" } } });
        }
        /// <summary>
        /// Blocks on the async scenarios; the marker file in output is written only after all of
        /// them pass.
        /// </summary>
        internal static void Run(string output)
        {
            RunAsync().GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(output, "editor-session-PASS.txt"), "PASS fake editor: pending/partial -> same-ID status -> failed/unknown/saved; identity/malformed/server gate; duplicate clicks; close/reconnect/timeout; no reapply while unresolved");
        }
        static async Task RunAsync()
        {
            // Stays empty: SaveAsync serializes it as it is, and no fake reads it.
            List<Dictionary<string, object>> files = new List<Dictionary<string, object>>();
            // actions records every request payload in order; closes counts onClose callbacks.
            List<Dictionary<string, object>> actions = new List<Dictionary<string, object>>(); int closes = 0;
            int step = 0;
            ServerSettings session = new ServerSettings(delegate(string payload)
            {
                Dictionary<string, object> request = Json.Deserialize<Dictionary<string, object>>(payload); actions.Add(request); string id = (string)request["requestId"];
                // Successive calls get partial, failed, unknown, saved. Arguments evaluate left to
                // right, so step is already incremented when step == 4 is tested, and only the
                // fourth reply has successful servers.
                string[] phases = new string[] { "partial", "failed", "unknown", "saved" }; return Task.FromResult(Reply(phases[step++], id, step == 4)); }, delegate { closes++; });
            bool blocked;
            try
            {
            // A "partial" reply leaves the ID pending and does not disconnect, so onClose has not
            // run.
            ServerSettings.SaveReply first = await session.SaveAsync("unused", files);
            string requestId = first.RequestId;
            DateTimeOffset? requested = session.SubmittedAt;
            Check(requested.HasValue && session.ResponseAt.HasValue, "request and received-response clocks recorded separately");
            Check(Guid.TryParseExact(requestId, "N", out Guid generatedRequestId) && first.Status == "partial" && session.PendingRequestId == requestId && closes == 0, "pending is retained without close");
            Check(first.Servers != null && first.Details.Contains("192.0.2.2") && first.Details.Contains("second"), "server details preserved");
            // The semaphore is free again, so this second save is refused by the pending-ID check;
            // the fake is never called and actions still holds one request.
            blocked = false; try { await session.SaveAsync("unused", files); } catch (InvalidOperationException) { blocked = true; }
            Check(blocked && actions.Count == 1, "no new apply while pending");
            // "failed" without acceptance "not-accepted" is not proof of nonacceptance, so the ID
            // stays pending.
            Check((await session.QueryAsync("unused")).Status == "failed" && session.PendingRequestId == requestId, "failed keeps original id");
            Check((await session.QueryAsync("unused")).Status == "unknown" && session.PendingRequestId == requestId, "unknown keeps original id");
            Check((await session.QueryAsync("unused")).Saved && session.PendingRequestId == null, "all-success saved clears pending");
            // Queries set QueriedAt but never SubmittedAt, and every request after the first must
            // be apply-status carrying the first ID.
            Check(session.SubmittedAt == requested && session.QueriedAt.HasValue && session.ResponseAt.HasValue, "queries keep original request clock and record query/response clocks"); Check(actions.Skip(1).All(r => (string)r["action"] == "apply-status" && (string)r["requestId"] == requestId), "queries use exact original ID only");
            }
            finally { session.Dispose(); }
            // The session was ready when disposed, so Disconnect called onClose exactly once.
            Check(closes == 1, "explicit close once");

            // A nochange reply carries no servers list yet counts as Saved, so the pending ID is
            // cleared.
            session = new ServerSettings(delegate(string payload) { Dictionary<string, object> request = Json.Deserialize<Dictionary<string, object>>(payload); return Task.FromResult(Json.Serialize(new { status = "nochange", message = "변경된 파일 없음", requestId = (string)request["requestId"] })); });
            try
            {
            ServerSettings.SaveReply noChange = await session.SaveAsync("unused", files);
            Check(noChange.Status == "nochange" && noChange.Saved && session.PendingRequestId == null, "nochange without Servers is terminal without publish job");
            }
            finally { session.Dispose(); }
            // Each kind selects one bad reply: a different ID, no requestId, truncated JSON, saved
            // with failed servers, saved with an empty server list, and the non-final statuses
            // cancelled and pending. None may count as saved, and each must leave the sent ID
            // pending.
            string[] badReplies = new string[] { "mismatch", "missing", "malformed", "false-success", "empty-servers", "cancelled", "pending" };
            for (int badIndex = 0; badIndex < badReplies.Length; badIndex++)
            {
            string kind = badReplies[badIndex];
            session = new ServerSettings(delegate(string payload) { string id = (string)Json.Deserialize<Dictionary<string, object>>(payload)["requestId"];
                return Task.FromResult(kind == "malformed" ? "{" : kind == "missing" ? "{\"status\":\"saved\"}" : kind == "empty-servers" ? Json.Serialize(new { status = "saved", requestId = id, servers = new object[0] }) : Reply(kind == "cancelled" ? "cancelled" : kind == "pending" ? "pending" : "saved", kind == "mismatch" ? Guid.NewGuid().ToString("N") : id, kind != "false-success"));
            });
            try
            {
            ServerSettings.SaveReply unknown = await session.SaveAsync("unused", files);
            Check(!unknown.Saved && session.PendingRequestId == unknown.RequestId, "non-final or invalid " + kind + " is never saved");
            }
            finally { session.Dispose(); }
            }
            // Only "rejected" meets every nonacceptance condition: matching ID, acceptance
            // not-accepted, status failed and an empty server list. wrong-id, partial and a
            // non-empty contradictory list each break one condition.
            string[] notAccepted = new string[] { "rejected", "wrong-id", "partial", "contradictory" };
            foreach (string kind in notAccepted)
            {
            session = new ServerSettings(delegate(string payload) { string id = (string)Json.Deserialize<Dictionary<string, object>>(payload)["requestId"];
                return Task.FromResult(Json.Serialize(new { status = kind == "partial" ? "partial" : "failed", requestId = kind == "wrong-id" ? "other" : id,
                    acceptance = "not-accepted", servers = kind == "contradictory" ? new object[] { new { success = true } } : new object[0] }));
            });
            try
            {
            ServerSettings.SaveReply result = await session.SaveAsync("unused", files);
            Check(result.ConfirmedNotAccepted == (kind == "rejected") && !result.Saved, "strict not-accepted gate " + kind); Check((session.PendingRequestId == null) == (kind == "rejected"), "only proven nonacceptance releases request " + kind);
            // Proven nonacceptance clears the pending ID, so a further save goes out under a new
            // GUID.
            if (kind == "rejected") Check((await session.SaveAsync("unused", files)).RequestId != result.RequestId, "new request allowed after proven nonacceptance");
            }
            finally { session.Dispose(); }
            }
            // A dictionary that contains itself cannot be serialized; the catch list takes the
            // exception types the serializer may raise for it.
            int serializationCalls = 0; Dictionary<string, object> cycle = new Dictionary<string, object>(); cycle["cycle"] = cycle;
            session = new ServerSettings(delegate(string payload) { serializationCalls++; return Task.FromResult("{}"); });
            try
            {
            blocked = false; try { await session.SaveAsync("unused", new List<Dictionary<string, object>> { cycle }); }
            catch (InvalidOperationException) { blocked = true; }
            catch (ArgumentException) { blocked = true; }
            catch (System.Reflection.TargetInvocationException error) when (error.InnerException is InvalidOperationException) { blocked = true; }
            // SaveAsync serializes before it sets PendingRequestId, so the failure leaves nothing
            // pending and the fake is never called.
            Check(blocked && serializationCalls == 0 && session.PendingRequestId == null, "serialization failure before send never creates unresolved request");
            }
            finally { session.Dispose(); }
            // The barrier keeps the first exchange unfinished, so the first SaveAsync holds the
            // semaphore while the later calls try to take it.
            TaskCompletionSource<string> barrier = new TaskCompletionSource<string>(); List<Dictionary<string, object>> duplicateActions = new List<Dictionary<string, object>>();
            session = new ServerSettings(delegate(string payload) { duplicateActions.Add(Json.Deserialize<Dictionary<string, object>>(payload)); return barrier.Task; });
            try
            {
            // In delegate mode EnsureSession finishes without awaiting, so the first SaveAsync has
            // already called the fake and is parked on the barrier before the second save is
            // attempted.
            Task<ServerSettings.SaveReply> first = session.SaveAsync("unused", files); int attempts = 0; try { await session.SaveAsync("unused", files); } catch (InvalidOperationException) { attempts++; }
            try { await session.QueryAsync("unused"); } catch (InvalidOperationException) { attempts++; }
            // Both overlapping calls fail at WaitAsync(0); the barrier is then released with a
            // partial reply so the first task completes before Dispose.
            Check(attempts == 2 && duplicateActions.Count == 1, "double click and concurrent query are blocked"); barrier.SetResult(Reply("partial", (string)duplicateActions[0]["requestId"], false)); await first;
            }
            finally { session.Dispose(); }
            // A timeout and an end-of-stream error, each thrown from the fake's first call.
            Exception[] faults = new Exception[] { new TimeoutException("fake timeout"), new EndOfStreamException("fake close") };
            foreach (Exception fault in faults)
            {
            List<Dictionary<string, object>> calls = new List<Dictionary<string, object>>(); int reconnectClose = 0;
            session = new ServerSettings(delegate(string payload) { Dictionary<string, object> request = Json.Deserialize<Dictionary<string, object>>(payload); calls.Add(request);
                // Thrown synchronously from the delegate, so ExchangeReply's catch sees it before
                // any reply exists.
                if (calls.Count == 1) throw fault; return Task.FromResult(Reply("saved", (string)request["requestId"])); }, delegate { reconnectClose++; });
            try
            {
            // ResponseAt was cleared at the start of the exchange and never set.
            ServerSettings.SaveReply result = await session.SaveAsync("unused", files); string id = result.RequestId; Check(!session.ResponseAt.HasValue, "timeout/EOF does not fabricate received response clock");
            // The catch path disconnected, which ran onClose once and cleared SessionReady.
            Check(result.Status == "unknown" && !session.SessionReady && reconnectClose == 1, "transport fault preserves uncertain request and drops connection");
            // The query reconnects through EnsureSession and sends apply-status with the first ID
            // rather than another apply.
            Check((await session.QueryAsync("unused")).Saved && (string)calls[1]["action"] == "apply-status" && (string)calls[1]["requestId"] == id, "reconnection queries original ID without reapply");
            // After Dispose the semaphore is still taken, but the disposed check throws. The
            // second Dispose in finally finds SessionReady false, so onClose does not run again.
            session.Dispose(); blocked = false; try { await session.QueryAsync("unused"); } catch (ObjectDisposedException) { blocked = true; } Check(blocked, "disposed session cannot send requests");
            }
            finally { session.Dispose(); }
            }
        }
    }

    /// <summary>
    /// Holds one launcher session at a time and the ID of at most one unresolved apply request.
    /// Callers save with SaveAsync, then call QueryAsync until the returned reply is Saved or
    /// ConfirmedNotAccepted.
    /// </summary>
    internal sealed class ServerSettings : IDisposable
    {
        /// <summary>
        /// Status is the value after ExchangeReply's checks, and RequestId is always the ID that
        /// was sent, not the one echoed back. Saved counts nochange as well as saved.
        /// </summary>
        internal sealed class SaveReply { internal string Status; internal string Message; internal string RequestId; internal string Acceptance; internal bool ConfirmedNotAccepted; internal bool Saved { get { return Status == "saved" || Status == "nochange"; } } internal string Details; internal object Servers; }
        private Process process;
        /// <summary>
        /// Draft allows up to 32 MiB of file bytes, which grows by a third as Base64 (about 43 MiB)
        /// inside one JSON line, so the serializer limit is raised to 64 MiB.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 * 64 };
        /// <summary>
        /// One slot, taken with a zero timeout, so an overlapping save or query fails at once
        /// instead of queueing.
        /// </summary>
        private readonly SemaphoreSlim operation = new SemaphoreSlim(1, 1);
        /// <summary>
        /// PendingRequestId is set when an apply is sent and cleared only by a Saved or
        /// confirmed-not-accepted reply. While it is set, SaveAsync refuses and QueryAsync asks
        /// about that ID.
        /// </summary>
        private readonly Func<string, Task<string>> exchange; private readonly Action closed; private bool disposed; internal string PendingRequestId { get; private set; }
        /// <summary>
        /// SubmittedAt marks the apply send and queries leave it alone; QueriedAt is the latest
        /// query; ResponseAt is the latest parsed reply and is null after a failed exchange.
        /// </summary>
        internal DateTimeOffset? SubmittedAt, QueriedAt, ResponseAt;
        /// <summary>
        /// Without a delegate, exchanges go to a launcher process that EnsureSession starts.
        /// </summary>
        internal ServerSettings() { }
        /// <summary>
        /// The delegate receives each request as JSON text and returns the reply text; onClose runs
        /// when a ready session is disconnected.
        /// </summary>
        internal ServerSettings(Func<string, Task<string>> fakeEditorSession, Action onClose = null) { exchange = fakeEditorSession; closed = onClose; }
        /// <summary>
        /// True only for a Saved reply when the submitted bytes equal the current bytes element by
        /// element, both arrays present.
        /// </summary>
        internal static bool ConfirmsDraft(SaveReply reply, byte[] submitted, byte[] current)
        {
            return reply != null && reply.Saved && submitted != null && current != null && submitted.SequenceEqual(current);
        }
        internal bool SessionReady { get; private set; }

        /// <summary>
        /// Any exception, including Launcher's path errors, counts as unavailable.
        /// </summary>
        internal static bool Available(string directory)
        {
            try { return !Store.IsStandalone(directory) && File.Exists(Launcher(directory)); }
            catch { return false; }
        }

        /// <summary>
        /// Expects a directory named IconArrange inside one named Settings (case-insensitive) and
        /// points two levels up: X\Settings\IconArrange gives X\ETCLauncher.exe. Standalone
        /// directories and other layouts throw IOException.
        /// </summary>
        internal static string Launcher(string directory)
        {
            if (Store.IsStandalone(directory)) throw new IOException("독립 실행에서는 서버 저장을 사용하지 않습니다. 독립 설정은 제품 폴더에 저장합니다.");
            DirectoryInfo info = new DirectoryInfo(directory);
            if (info.Name.Equals("IconArrange", StringComparison.OrdinalIgnoreCase) && info.Parent != null && info.Parent.Name.Equals("Settings", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(info.Parent.Parent.FullName, "ETCLauncher.exe");
            throw new IOException("ETC 매장 설정 경로를 확인하세요. 현재 자리 저장은 계속 사용할 수 있습니다.");
        }

        /// <summary>
        /// Returns one entry per file with a relative path, Base64 content and uppercase hex
        /// SHA-256: icons first, settings JSON last. The size and count limits cover every entry,
        /// the settings JSON included.
        /// </summary>
        internal static List<Dictionary<string, object>> Draft(Settings settings, string directory)
        {
            settings.Validate(); var result = new List<Dictionary<string, object>>(); long total = 0;
            Action<string, byte[]> add = delegate(string path, byte[] bytes)
            {
                // total grows before the check, so the file that pushes the sum past 32 MiB is the
                // one rejected. A file over 8 MiB is rejected on its own, and any add once 1000
                // entries exist throws.
                total += bytes.Length; if (bytes.Length > 8 * 1024 * 1024 || total > 32 * 1024 * 1024 || result.Count >= 1000) throw new IOException("아이콘 설정은 파일당 8MB, 전체 32MB, 999개 이하로 구성하세요.");
                // BitConverter gives uppercase pairs joined by dashes; removing them leaves 64 hex
                // characters.
                using (SHA256 sha = SHA256.Create()) { result.Add(new Dictionary<string, object> { { "path", path }, { "contentBase64", Convert.ToBase64String(bytes) }, { "sha256", BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") } }); }
            };
            string library = Store.Library(directory);
            // Creating the folder first means enumeration does not fail when it does not exist
            // yet.
            Directory.CreateDirectory(library);
            foreach (string icon in Directory.EnumerateFiles(library, "*", SearchOption.AllDirectories).Where(Inventory.Supported))
            {
                // Files that are reparse points are refused rather than read.
                if ((File.GetAttributes(icon) & FileAttributes.ReparsePoint) != 0) throw new IOException("연결된 바로가기 원본은 서버에 저장할 수 없습니다: " + icon);
                // Strips the library prefix and leading separators and switches to forward
                // slashes: library\a\b.png becomes a/b.png, sent as IconArrange/Icons/a/b.png.
                string relative = icon.Substring(library.Length).TrimStart('\\', '/').Replace('\\', '/');
                // Any empty, "." or ".." segment throws, so every sent path is a plain chain of
                // names.
                if (relative.Split('/').Any(delegate(string x) { return x.Length == 0 || x == "." || x == ".."; })) throw new IOException("아이콘 원본 경로를 확인하세요.");
                add("IconArrange/Icons/" + relative, File.ReadAllBytes(icon));
            }
            add("IconArrange/IconArrange.json", Store.Bytes(settings));
            return result;
        }

        /// <summary>
        /// Reads one stdout line and races it against a delay. On timeout the read is left
        /// outstanding and TimeoutException is thrown; both callers answer that by disconnecting.
        /// </summary>
        private async Task<Dictionary<string, object>> Reply(int milliseconds)
        {
            Task<string> line = process.StandardOutput.ReadLineAsync();
            if (await Task.WhenAny(line, Task.Delay(milliseconds)) != line) throw new TimeoutException("서버 작업 응답 대기시간이 초과되었습니다.");
            // A null line means stdout reached end of stream.
            string answer = await line; if (answer == null) throw ConnectionEnded();
            return json.Deserialize<Dictionary<string, object>>(answer);
        }

        /// <summary>
        /// Reports the exit code when the process has ended, otherwise a placeholder, and points at
        /// ETCLauncher.log beside the launcher executable.
        /// </summary>
        private IOException ConnectionEnded(Exception inner = null)
        {
            string code = "확인 불가"; try { if (process != null && process.HasExited) code = process.ExitCode.ToString(); } catch { }
            string log = process == null ? "ETCLauncher.log" : Path.Combine(Path.GetDirectoryName(process.StartInfo.FileName), "ETCLauncher.log");
            return new IOException("ETCLauncher 관리 연결이 종료되었습니다. 종료 코드: " + code + " · ETC 코어 2.5.2 이상인지 확인하세요. 로그: " + log, inner);
        }

        /// <summary>
        /// Order matters here. The pending check comes before any connection work, and the request
        /// is serialized before PendingRequestId is set, so a payload that cannot be serialized
        /// leaves no unresolved request. Errors from EnsureSession propagate instead of coming back
        /// as unknown.
        /// </summary>
        internal async Task<SaveReply> SaveAsync(string directory, List<Dictionary<string, object>> files)
        {
            if (!await operation.WaitAsync(0)) throw new InvalidOperationException("저장 또는 상태 조회가 진행 중입니다.");
            try
            {
            if (disposed) throw new ObjectDisposedException("ServerSettings");
            if (PendingRequestId != null) throw new InvalidOperationException("기존 저장 요청 결과를 먼저 조회하세요. 새 저장 요청을 보내지 않았습니다.");
            // The "N" format gives 32 hex digits without dashes.
            await EnsureSession(directory); string requestId = Guid.NewGuid().ToString("N");
            string request = json.Serialize(new { action = "apply", files = files, mirrorImages = false, requestId = requestId });
            // QueriedAt is cleared so that it only reflects queries about this request.
            PendingRequestId = requestId; SubmittedAt = DateTimeOffset.UtcNow; QueriedAt = null; return await ExchangeReply(request);
            }
            finally { operation.Release(); }
        }

        /// <summary>
        /// Sends apply-status for PendingRequestId only and never resends the files, so an
        /// uncertain save is resolved without applying it twice.
        /// </summary>
        internal async Task<SaveReply> QueryAsync(string directory)
        {
            if (!await operation.WaitAsync(0)) throw new InvalidOperationException("저장 또는 상태 조회가 진행 중입니다.");
            try { if (disposed) throw new ObjectDisposedException("ServerSettings"); if (PendingRequestId == null) throw new InvalidOperationException("조회할 저장 요청번호가 없습니다."); await EnsureSession(directory); QueriedAt = DateTimeOffset.UtcNow; return await ExchangeReply(json.Serialize(new { action = "apply-status", requestId = PendingRequestId })); }
            finally { operation.Release(); }
        }

        /// <summary>
        /// In delegate mode only the ready flag is set. Otherwise a live ready session is reused;
        /// if it is not ready or has exited, any old process is torn down and a new one is started.
        /// </summary>
        private async Task EnsureSession(string directory)
        {
            if (exchange != null) { SessionReady = true; return; }
            if (!SessionReady || process == null || process.HasExited)
            {
                Disconnect();
                string exe = Launcher(directory);
                if (!File.Exists(exe)) throw new FileNotFoundException("서버 저장에는 ETCLauncher가 필요합니다.");
                // The launcher's FileVersion must be at least 2.5.0.0.
                if (Version.Parse(FileVersionInfo.GetVersionInfo(exe).FileVersion) < new Version(2, 5, 0, 0)) throw new IOException("아이콘 정렬 서버 저장은 ETC 코어 2.5.0 이상이 필요합니다.");
                // Output is decoded as UTF-8 without BOM, matching the UTF-8 lines written to
                // stdin.
                process = Process.Start(new ProcessStartInfo(exe, "--editor-session --utility IconArrange") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = new UTF8Encoding(false), WorkingDirectory = Path.GetDirectoryName(exe) });
                try
                {
                    // The launcher's first line must carry status ready within 15 seconds. Any
                    // other status throws with its message, and every failure disconnects before
                    // rethrowing.
                    var ready = await Reply(15000); if (Value(ready, "status") != "ready") throw new IOException(Value(ready, "message")); SessionReady = true;
                }
                catch { Disconnect(); throw; }
            }
        }

        /// <summary>
        /// Turns one request into a checked SaveReply. Any exception, such as a timeout, end of
        /// stream, malformed JSON or a throwing delegate, disconnects and returns unknown with the
        /// pending ID kept.
        /// </summary>
        private async Task<SaveReply> ExchangeReply(string payload)
        {
            // Cleared first, so a failed exchange leaves no response time.
            ResponseAt = null;
            try
            {
            Dictionary<string, object> answer;
            if (exchange != null) answer = json.Deserialize<Dictionary<string, object>>(await exchange(payload));
            else { await WriteUtf8LineAsync(payload); answer = await Reply(30 * 60 * 1000); }
            ResponseAt = DateTimeOffset.UtcNow;
            string status = Value(answer, "status"), id = Value(answer, "requestId");
            var reply = new SaveReply { Status = status, Message = Value(answer, "message"), RequestId = PendingRequestId, Acceptance = Value(answer, "acceptance") };
            answer.TryGetValue("servers", out reply.Servers);
            // A missing requestId reads as "" and so also counts as a mismatch.
            if (id != PendingRequestId) { reply.Status = "unknown"; reply.Message = "응답 요청번호가 원래 저장 요청과 다릅니다. 완료로 처리하지 않았습니다."; }
            if (reply.Status == "saved")
            {
                object serverResults;
                // "saved" stands only if servers is a non-empty collection whose entries all
                // report success as boolean true; otherwise it becomes unknown.
                bool serverConfirmed = answer.TryGetValue("servers", out serverResults) && serverResults is System.Collections.IEnumerable && AllSaved((System.Collections.IEnumerable)serverResults);
                if (!serverConfirmed) { reply.Status = "unknown"; reply.Message = "서버별 저장 성공을 확인하지 못했습니다. 원 요청번호를 유지합니다."; }
            }
            reply.Details = FormatDetails(answer); if (reply.Status == "nochange") reply.Details = "변경 없음 확인 · 새 서버 전송/동기화 작업 없음";
            // Nonacceptance needs a matching ID, acceptance not-accepted, status failed or
            // cancelled, and either no servers key or an empty list. For example, {status:failed,
            // acceptance:not-accepted, servers:[]} with the right ID qualifies, but the same reply
            // with servers:[{success:true}] does not.
            reply.ConfirmedNotAccepted = id == PendingRequestId && reply.Acceptance == "not-accepted" && (reply.Status == "failed" || reply.Status == "cancelled") && !(answer.ContainsKey("servers") && (!(reply.Servers is System.Collections.IList) || ((System.Collections.IList)reply.Servers).Count != 0));
            if (reply.ConfirmedNotAccepted) reply.Details = "서버 저장 요청 미접수 확인 · 초안 유지 · 다시 저장할 수 있습니다.";
            // Only these two outcomes release the ID; partial, failed, unknown and any other
            // status keep it for QueryAsync.
            if (reply.Saved || reply.ConfirmedNotAccepted) PendingRequestId = null; return reply;
            }
            catch (Exception error) { Disconnect(); return new SaveReply { Status = "unknown", Message = "저장 결과 미확인: " + error.Message, RequestId = PendingRequestId, Details = "원 요청번호를 보존했습니다. 새 apply 없이 상태를 조회하세요." }; }
        }

        /// <summary>
        /// A missing key gives ""; a present value goes through Convert.ToString, so true becomes
        /// "True".
        /// </summary>
        private static string Value(Dictionary<string, object> value, string name)
        { object result; return value.TryGetValue(name, out result) ? Convert.ToString(result) : ""; }

        /// <summary>
        /// [] gives false because count stays 0; [{success:true},{success:"true"}] gives false
        /// because the second value is a string, not a bool.
        /// </summary>
        private static bool AllSaved(System.Collections.IEnumerable entries)
        {
            int count = 0; foreach (object entry in entries) { count++; var record = entry as Dictionary<string, object>; object success; if (record == null || !record.TryGetValue("success", out success) || !(success is bool) || !(bool)success) return false; }
            return count > 0;
        }

        /// <summary>
        /// Entries that are not objects are skipped; each kept entry becomes one line with server,
        /// success, message and connected address.
        /// </summary>
        private static string FormatDetails(Dictionary<string, object> answer)
        {
            object value; System.Collections.IEnumerable servers; if (!answer.TryGetValue("servers", out value) || (servers = value as System.Collections.IEnumerable) == null) return "서버별 상세 응답 없음";
            var lines = new List<string>(); foreach (object entry in servers) { var item = entry as Dictionary<string, object>; if (item != null) lines.Add(Value(item, "server") + " · Success=" + Value(item, "success") + " · " + Value(item, "message") + " · 연결 주소=" + Value(item, "connectedAddress")); }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Writes raw bytes to the base stream, so the line is UTF-8 without BOM and ends in a
        /// single \n whatever encoding the StandardInput writer has.
        /// </summary>
        private async Task WriteUtf8LineAsync(string value)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(value + "\n");
            await process.StandardInput.BaseStream.WriteAsync(bytes, 0, bytes.Length);
            await process.StandardInput.BaseStream.FlushAsync();
        }

        /// <summary>
        /// onClose fires only in delegate mode and only for a ready session, so repeated calls
        /// report one close per session. For a process, a close action is written and stdin closed,
        /// ignoring errors, before the handle is disposed.
        /// </summary>
        private void Disconnect()
        {
            if (SessionReady && exchange != null && closed != null) closed();
            SessionReady = false;
            if (process == null) return;
            try { if (!process.HasExited) { byte[] bytes = Encoding.UTF8.GetBytes("{\"action\":\"close\"}\n"); process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); process.StandardInput.BaseStream.Flush(); process.StandardInput.Close(); } }
            catch { }
            process.Dispose(); process = null;
        }

        /// <summary>
        /// Later SaveAsync and QueryAsync calls take the semaphore and then throw
        /// ObjectDisposedException. A second Dispose finds SessionReady false and no process.
        /// </summary>
        public void Dispose() { disposed = true; Disconnect(); }
    }
}
