/*
 * Restores a saved desktop icon layout onto the live Explorer desktop, which it reaches through
 * ILayoutRuntime. Restore waits for a stable observation through WaitStable and picks the profile
 * for the current display key. It turns the stored Windows spacing into pixels and, while live
 * spacing differs, writes spacing and observes again. Once spacing matches, Normalize maps saved
 * positions onto each monitor's live grid, an evacuation plan is written, then the targets, and a
 * second stable wait checks them. The listed expected failures are caught and recorded in the
 * LayoutApplyResult instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorvaRix.IconArrange
{
    /// <summary>
    /// Supplies the clock, waiting, desktop observation and writes used by WaitStable and Restore;
    /// Write returns the observation that follows, and Restore carries it forward.
    /// </summary>
    internal interface ILayoutRuntime
    {
        long ElapsedMilliseconds { get; }
        void Delay(int milliseconds);
        LayoutObservation Observe();
        void SetSpacing(LayoutObservation expected, int x, int y);
        LayoutObservation Write(LayoutObservation expected, IDictionary<string, NativePoint> positions);
    }

    // 스트림화된 기존 아이콘은 줄 수가 늘 수 있으므로 지연이 길어져도 즉시 무질서하게 쓰지 않고 같은 격자 셀에서 조용함을 기다립니다.
    internal static class LayoutStability
    {
        /// <summary>
        /// WaitStable returns only after StableKey has stayed unchanged for this long.
        /// </summary>
        internal const int QuietMilliseconds = 1500;

        /// <summary>
        /// Converts the stored value with -stored × dpi / 1440, rounding halves away from zero:
        /// stored -1125 gives 75 px at dpi 96 and 112.5 → 113 at dpi 144. Stored must be negative
        /// and at least -15360, dpi must be 72–768, and the result must be 32–1024, or it throws.
        /// </summary>
        internal static int IntendedSpacing(int stored, uint dpi)
        {
            if (stored >= 0 || stored < -15360 || dpi < 72 || dpi > 768)
                throw new InvalidDataException("Windows 저장 간격 또는 실제 Explorer DPI를 확인하지 못했습니다. 기존 설정을 보존합니다.");
            var spacing = (int)Math.Round(-stored * (double)dpi / 1440, MidpointRounding.AwayFromZero);
            if (spacing < 32 || spacing > 1024)
                throw new InvalidDataException("Windows 저장 간격의 변환값이 안전 범위를 벗어났습니다.");
            return spacing;
        }

        /// <summary>
        /// True when both maps have the same count and every key of a is found in b, using b's
        /// comparer, with equal X and Y.
        /// </summary>
        internal static bool SamePositions(IDictionary<string, NativePoint> a, IDictionary<string, NativePoint> b)
        {
            return a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var q) && p.Value.X == q.X && p.Value.Y == q.Y);
        }

        /// <summary>
        /// Yields one anchor per monitor, in monitor order: the grid origin of the icons inside
        /// that monitor, measured from its top-left at the live spacing. Normalize needs exactly
        /// one anchor per monitor.
        /// </summary>
        internal static List<NativePoint> Anchors(LayoutObservation observation)
        {
            return observation.Monitors.Select(m =>
            {
                var inside = observation.Positions.Values.Where(p => m.Bounds.Contains(p.X, p.Y)).ToList();
                return new NativePoint(
                    DesktopLayoutEngine.GridOrigin(inside.Select(p => p.X - m.Bounds.Left), observation.LiveX),
                    DesktopLayoutEngine.GridOrigin(inside.Select(p => p.Y - m.Bounds.Top), observation.LiveY));
            }).ToList();
        }

        /// <summary>
        /// Moves each saved point into the live grid of the monitor that contains it, keeping its
        /// cell count from that monitor's grid origin but scaling by live spacing. It throws rather
        /// than returning a partial list.
        /// </summary>
        internal static List<IconPosition> Normalize(LayoutProfile profile, LayoutObservation observation, List<NativePoint> anchors)
        {
            if (profile == null || profile.Positions == null || profile.Positions.Count > 4096 || profile.Positions.Any(p => p == null) || anchors.Count != observation.Monitors.Count)
                throw new InvalidDataException("저장 배치의 좌표를 확인하세요.");
            // A saved GridX of 32 or more is taken as the old spacing; below that, the spacing is
            // inferred from the saved coordinates.
            var oldX = profile.GridX >= 32
                ? profile.GridX
                : DesktopLayoutEngine.InferSpacing(profile.Positions.Select(p => p.X), observation.LiveX);
            var oldY = profile.GridY >= 32
                ? profile.GridY
                : DesktopLayoutEngine.InferSpacing(profile.Positions.Select(p => p.Y), observation.LiveY);
            if (oldX > 1024 || oldY > 1024)
                throw new InvalidDataException("저장 배치의 원래 간격이 안전 범위를 벗어났습니다.");
            // An inferred spacing over 1.5 × live may be empty cells rather than a DPI change, so
            // inferred profiles like that are refused.
            if ((profile.GridX < 32 && oldX > observation.LiveX * 1.5) || (profile.GridY < 32 && oldY > observation.LiveY * 1.5))
                throw new InvalidDataException("원래 간격 정보가 없는 희소 저장 배치입니다. DPI 차이와 빈 셀을 구분할 수 없어 자동 보정을 보류하고 프로필을 보존합니다.");
            var result = new List<IconPosition>();
            foreach (var point in profile.Positions)
            {
                var index = observation.Monitors.FindIndex(m => m.Bounds.Contains(point.X, point.Y));
                if (index < 0)
                    throw new InvalidDataException("저장 좌표가 현재 모니터 영역 밖입니다. 프로필을 자동 변경하지 않았습니다.");
                var bounds = observation.Monitors[index].Bounds;
                // With saved spacing, the local origin is the saved origin's offset from this
                // monitor, reduced modulo the spacing; without it, the origin is inferred from
                // saved icons on the same monitor.
                var localX = profile.GridX >= 32
                    ? Mod(profile.OriginX - bounds.Left, oldX)
                    : DesktopLayoutEngine.GridOrigin(profile.Positions.Where(p => bounds.Contains(p.X, p.Y)).Select(p => p.X - bounds.Left), oldX);
                var localY = profile.GridY >= 32
                    ? Mod(profile.OriginY - bounds.Top, oldY)
                    : DesktopLayoutEngine.GridOrigin(profile.Positions.Where(p => bounds.Contains(p.X, p.Y)).Select(p => p.Y - bounds.Top), oldY);
                // Example: monitor left 0, anchor X 10, localX 5, oldX 100, point X 305, LiveX 75
                // gives round(300 / 100) = 3 cells, so x = 0 + 10 + 3 × 75 = 235. checked turns an
                // int overflow into an OverflowException.
                var x = checked(bounds.Left + anchors[index].X + (int)Math.Round((point.X - bounds.Left - localX) / (double)oldX) * observation.LiveX);
                var y = checked(bounds.Top + anchors[index].Y + (int)Math.Round((point.Y - bounds.Top - localY) / (double)oldY) * observation.LiveY);
                // The new point must stay on the same monitor and fit a signed 16-bit coordinate.
                if (!bounds.Contains(x, y) || x < short.MinValue || x > short.MaxValue || y < short.MinValue || y > short.MaxValue)
                    throw new InvalidDataException("보정한 좌표가 모니터 또는 Explorer 좌표 범위를 벗어납니다. 저장 프로필은 보존합니다.");
                result.Add(new IconPosition { Name = DesktopListView.CleanName(point.Name), X = x, Y = y });
            }
            // Names are compared after CleanName, ignoring case under the current culture.
            if (result.Any(p => string.IsNullOrWhiteSpace(p.Name)) ||
                result.GroupBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).Any(g => g.Count() > 1))
                throw new InvalidDataException("저장 배치의 아이콘 이름이 비어 있거나 중복됩니다.");
            // Two icons that land in the same cell after rescaling make the whole profile fail.
            if (result.GroupBy(p => new { p.X, p.Y }).Any(g => g.Count() > 1))
                throw new InvalidDataException("배율 보정 후 서로 다른 아이콘의 목표 셀이 겹칩니다. 저장 배치를 변경하지 않고 위치 적용을 보류합니다.");
            return result;
        }

        /// <summary>
        /// Non-negative remainder: Mod(-30, 100) is 70, where C# % alone gives -30.
        /// </summary>
        private static int Mod(int value, int spacing)
        {
            return ((value % spacing) + spacing) % spacing;
        }

        /// <summary>
        /// Polls until the same StableKey has been seen for QuietMilliseconds. It returns that
        /// observation, or throws TimeoutException at the deadline.
        /// </summary>
        internal static LayoutObservation WaitStable(ILayoutRuntime runtime, long deadline)
        {
            LayoutObservation first = null;
            var sameSince = runtime.ElapsedMilliseconds;
            var lastError = "";
            while (runtime.ElapsedMilliseconds < deadline)
            {
                try
                {
                    var observed = runtime.Observe();
                    // If all monitors share one DPI but the Explorer window reports another, the
                    // state is treated as still changing.
                    if (observed.Monitors.Count > 0 &&
                        observed.Monitors.Select(m => m.Dpi).Distinct().Count() == 1 &&
                        observed.Monitors[0].Dpi != observed.WindowDpi)
                        throw new LayoutEnvironmentChangedException("Explorer DPI와 모니터 DPI가 아직 일치하지 않습니다.");
                    // A new or changed key restarts the quiet period from now.
                    if (first == null || first.StableKey != observed.StableKey)
                        sameSince = runtime.ElapsedMilliseconds;
                    else if (runtime.ElapsedMilliseconds - sameSince >= QuietMilliseconds)
                        return observed;
                    first = observed;
                }
                catch (LayoutEnvironmentChangedException ex)
                {
                    // Clearing first means the next good observation starts a fresh quiet period.
                    first = null;
                    lastError = ex.Message;
                }
                catch (InvalidOperationException ex) when (DesktopListView.IsDesktopUnavailable(ex))
                {
                    first = null;
                }
                // Waits at most 200 ms, and less when the deadline is nearer.
                runtime.Delay((int)Math.Min(200, deadline - runtime.ElapsedMilliseconds));
            }
            // The last environment message is appended so the timeout shows what was still
            // changing.
            throw new TimeoutException("화면·Explorer·아이콘 간격이 제한 시간 안에 안정되지 않았습니다. 저장 설정은 보존합니다. " + lastError);
        }

        /// <summary>
        /// Loops observe, fix spacing, and write positions until every selected icon is verified,
        /// or the deadline passes, or a non-retryable error occurs.
        /// </summary>
        internal static LayoutApplyResult Restore(Settings settings, ILayoutRuntime runtime, HashSet<string> excluded)
        {
            var result = new LayoutApplyResult();
            // The deadline is 15 s, or with WaitForLateIcons, WaitSeconds clamped to 0–300 but
            // never below 15: 60 gives 60 s and 5 gives 15 s.
            var deadline = runtime.ElapsedMilliseconds + (long)Math.Max(15, settings.WaitForLateIcons ? Math.Min(300, Math.Max(0, settings.WaitSeconds)) : 15) * 1000;
            // Counts spacing writes; a third one aborts with IOException.
            var structuralWrites = 0;
            var evacuated = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // Anchors are rebuilt only when AnchorKey changes; clearing anchorKey forces a
            // rebuild.
            string anchorKey = null;
            List<NativePoint> anchors = null;
            try
            {
                if (settings.Layouts == null || settings.Layouts.Any(p => p == null))
                    throw new InvalidDataException("저장 배치 목록을 확인하세요. 원본은 보존합니다.");
                while (runtime.ElapsedMilliseconds < deadline)
                {
                    var observed = WaitStable(runtime, deadline);
                    var selection = DesktopLayoutEngine.SelectProfile(settings, observed.DisplayKey);
                    if (selection.Profile == null)
                    {
                        result.Match = "없음 (현재 " + observed.DisplayKey + ")";
                        result.Pending.Add("현재 화면 구성의 저장 배치 없음 · 자동 캡처/저장하지 않음");
                        break;
                    }
                    result.Match = selection.Match;
                    result.SavedUtc = selection.Profile.SavedUtc;
                    result.Environment = "Explorer DPI " + observed.WindowDpi + " · 모니터 " + string.Join(",", observed.Monitors.Select(m => m.Dpi)) + " · live " + observed.LiveX + "×" + observed.LiveY;
                    if (observed.Monitors.Select(m => m.Dpi).Distinct().Count() > 1)
                        throw new InvalidOperationException("모니터별 DPI가 다릅니다. 단일 Explorer 간격을 안전하게 일괄 보정할 수 없어 위치 적용을 보류합니다. 저장 배치는 보존합니다.");
                    var intendedX = IntendedSpacing(observed.StoredX, observed.WindowDpi);
                    var intendedY = IntendedSpacing(observed.StoredY, observed.WindowDpi);
                    if (anchorKey != observed.AnchorKey)
                    {
                        anchors = Anchors(observed);
                        anchorKey = observed.AnchorKey;
                    }
                    // 선택 실행은 미리 고른 아이콘만 적용해야 원본 배치를 통째로 되돌리지 않는 의도와 일치합니다.
                    var source = selection.Profile;
                    var selected = new LayoutProfile { GridX = source.GridX, GridY = source.GridY, OriginX = source.OriginX, OriginY = source.OriginY, Positions = (source.Positions ?? throw new InvalidDataException("저장 좌표가 없습니다.")).Where(p => p != null && !excluded.Contains(DesktopListView.CleanName(p.Name))).ToList() };
                    // Null entries were already skipped by the filter, but their presence still
                    // rejects the profile.
                    if (source.Positions.Any(p => p == null))
                        throw new InvalidDataException("저장 좌표에 잘못된 항목이 있습니다.");
                    if (selected.Positions.Count == 0)
                    {
                        result.Pending.Add("적용할 선택 아이콘의 저장 위치가 없습니다. 간격과 프로필을 변경하지 않았습니다.");
                        break;
                    }
                    // A dry run of Normalize at the intended spacing makes a profile that cannot
                    // fit throw before any spacing is written.
                    var intended = observed.AfterWrite(new Dictionary<string, NativePoint>());
                    intended.LiveX = intendedX;
                    intended.LiveY = intendedY;
                    Normalize(selected, intended, anchors);
                    // A difference of up to 1 px is accepted as matching.
                    if (Math.Abs(observed.LiveX - intendedX) > 1 || Math.Abs(observed.LiveY - intendedY) > 1)
                    {
                        if (++structuralWrites > 2)
                            throw new IOException("Windows 저장 의도와 live 간격이 계속 다릅니다. 반복 적용을 중단했습니다.");
                        try { runtime.SetSpacing(observed, intendedX, intendedY); }
                        catch (LayoutEnvironmentChangedException) { anchorKey = null; continue; }
                        result.SpacingAdjusted = true;
                        // Goes back to wait for the desktop to settle at the new spacing.
                        continue;
                    }
                    result.SpacingVerified = true;
                    // The real normalization uses the live observation and the current anchors.
                    var normalized = new LayoutProfile { Positions = Normalize(selected, observed, anchors) };
                    // Only icons present on the desktop are written; absent ones later show up in
                    // Pending.
                    var map = normalized.Positions.Where(p => observed.Positions.ContainsKey(p.Name))
                        .ToDictionary(p => p.Name, p => new NativePoint(p.X, p.Y), StringComparer.CurrentCultureIgnoreCase);
                    // The evacuation moves are written before the targets, and their names are
                    // counted in Relocated.
                    var plan = DesktopLayoutEngine.BuildEvacuationPlan(
                        normalized, observed.Positions, observed.Monitors.Select(m => m.Bounds).ToArray(), observed.LiveX, observed.LiveY);
                    result.Attempts++;
                    try
                    {
                        if (plan.Count > 0)
                        {
                            observed = runtime.Write(observed, plan);
                            foreach (var name in plan.Keys) evacuated.Add(name);
                        }
                        observed = runtime.Write(observed, map);
                        result.Applied = map.Count;
                        result.Verified = 0;
                        var verified = WaitStable(runtime, deadline);
                        // If the environment changed during the writes, the attempt is discarded
                        // and the loop continues.
                        if (verified.EnvironmentKey != observed.EnvironmentKey)
                            throw new LayoutEnvironmentChangedException(null);
                        result.Pending = normalized.Positions.Where(p => !verified.Positions.ContainsKey(p.Name)).Select(p => p.Name).ToList();
                        // An icon counts as verified within 4 px on each axis; the long casts keep
                        // the subtraction from overflowing.
                        result.Verified = map.Count(p => verified.Positions.TryGetValue(p.Key, out var actual) && Math.Abs((long)actual.X - p.Value.X) <= 4 && Math.Abs((long)actual.Y - p.Value.Y) <= 4);
                        result.Complete = map.Count > 0 && result.Pending.Count == 0 && result.Verified == map.Count;
                        // Without WaitForLateIcons a single write ends the loop; with it, the loop
                        // retries until complete or the deadline.
                        if (result.Complete || !settings.WaitForLateIcons) break;
                    }
                    catch (LayoutEnvironmentChangedException)
                    {
                        result.Verified = 0;
                        result.SpacingVerified = false;
                        result.Complete = false;
                    }
                }
                // Gives an incomplete result a reason when no specific one was recorded.
                if (!result.Complete && result.Pending.Count == 0)
                    result.Pending.Add("환경·간격 또는 위치 확인대기");
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is InvalidOperationException || ex is TimeoutException || ex is OverflowException || ex is System.ComponentModel.Win32Exception)
            {
                // Only the listed exception types are turned into a pending message here; any
                // other type propagates to the caller.
                result.Complete = false;
                result.SpacingVerified = false;
                result.Verified = 0;
                result.Pending.Add(ex.Message);
            }
            // Relocated counts distinct evacuated names over all attempts, not per attempt.
            result.Relocated = evacuated.Count;
            // Elapsed time is rounded up to whole seconds.
            result.ElapsedSeconds = (int)Math.Ceiling(runtime.ElapsedMilliseconds / 1000.0);
            return result;
        }
    }
}
