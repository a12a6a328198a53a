/*
 * Exercises LayoutStability, DesktopLayoutEngine and the restore pipeline against an in-memory
 * FakeRuntime instead of a live desktop. Each scenario builds a fresh observation with Observation
 * and a matching one-profile Settings with SettingsFor. It then creates a FakeRuntime whose hooks
 * inject DPI flips, user moves, window churn or setter failures at chosen points. The private Run
 * wrapper calls LayoutStability.Restore and fails if the settings' serialized bytes changed. Time
 * is simulated: FakeRuntime.Delay only advances a counter, so waits and budgets are asserted in
 * fake milliseconds, and the public Run returns one PASS line per check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace TorvaRix.IconArrange
{
    internal static class LayoutStabilityTests
    {
        /// <summary>
        /// Builds one 1920x1080 primary monitor at the given DPI, with both live spacing axes set
        /// to live and a fixed stored value of -1130 on both axes. Icons A and B sit at 115,115 and
        /// 341,341, which is 2+113 and 2+3×113 on each axis.
        /// </summary>
        private static LayoutObservation Observation(int live = 113, uint dpi = 96)
        {
            return new LayoutObservation {
                Window = new IntPtr(7), ProcessId = 1, ProcessStarted = 10, WindowDpi = dpi,
                StoredX = -1130, StoredY = -1130, LiveX = live, LiveY = live,
                Client = new Rectangle(0, 0, 1920, 1080),
                Monitors = new List<LayoutMonitor> { new LayoutMonitor { Name = @"\\.\DISPLAY1", ScreenBounds = new Rectangle(0,0,1920,1080), Bounds = new Rectangle(0,0,1920,1080), Dpi=dpi, Primary=true } },
                Positions = new Dictionary<string, NativePoint>(StringComparer.CurrentCultureIgnoreCase) { { "A", new NativePoint(115,115) }, { "B", new NativePoint(341,341) } }
            };
        }
        /// <summary>
        /// Returns settings with one profile keyed to the observation's DisplayKey, grid 113 and
        /// origin 2, so restores find a match. WaitSeconds of 15 is what makes the churn scenario's
        /// budget exactly 15000 fake milliseconds.
        /// </summary>
        private static Settings SettingsFor(LayoutObservation observation)
        {
            return new Settings { WaitForLateIcons=true, WaitSeconds=15, Layouts = new List<LayoutProfile> { new LayoutProfile {
                DisplayKey=observation.DisplayKey, SavedUtc="2026-11-08T00:00:00Z", GridX=113, GridY=113, OriginX=2, OriginY=2,
                Positions=new List<IconPosition>{ new IconPosition{Name="A",X=115,Y=115}, new IconPosition{Name="B",X=341,Y=341} }
            } } };
        }
        private static LayoutApplyResult Run(Settings settings, FakeRuntime runtime)
        {
            // This snapshot is taken before Restore and compared afterwards. That turns every
            // scenario into an extra assertion that restore never rewrites the stored settings,
            // including on failure paths.
            var before = Store.Bytes(settings);
            var result = LayoutStability.Restore(settings, runtime, new HashSet<string>(StringComparer.CurrentCultureIgnoreCase));
            if (!before.SequenceEqual(Store.Bytes(settings))) throw new Exception("Original settings/profile bytes changed during fake restore");
            return result;
        }
        internal static List<string> Run()
        {
            var passed = new List<string>();
            // Throws on the first failed check, so later scenarios do not run and the returned
            // list holds only passes, in execution order.
            Action<bool,string> check = (ok,name)=> { if(!ok) throw new Exception("FAIL pure layout: "+name); passed.Add("PASS "+name); };
            // The same stored value -1130 yields 75, 113 and 151 at 96, 144 and 192 DPI, so the
            // DPI argument drives the result.
            check(LayoutStability.IntendedSpacing(-1130,96)==75 && LayoutStability.IntendedSpacing(-1130,144)==113 && LayoutStability.IntendedSpacing(-1130,192)==151, "stored twips use actual DPI, not virtualized Graphics DPI");
            // A stored value of 0 must raise InvalidDataException rather than return some default
            // spacing.
            bool unknown=false; try{ LayoutStability.IntendedSpacing(0,96);}catch(InvalidDataException){unknown=true;}
            check(unknown, "unknown persisted intent is never invented");

            LayoutObservation x = Observation(113,96); Settings s=SettingsFor(x);
            var bytes=Store.Bytes(s); var runtime=new FakeRuntime(x); var first=Run(s,runtime);
            // Live spacing 113 at 96 DPI differs from the intended 75, so exactly one spacing
            // write is expected before coordinates are placed.
            check(first.Complete && first.SpacingAdjusted && first.SpacingVerified && runtime.SpacingWrites==1, "stale 113 at 96DPI corrects live spacing once and verifies");
            // The expected 77 and 227 are 2+75 and 2+3×75. Each icon therefore keeps its cell
            // index, rescaled to the new spacing, instead of following the 226px gap between A and
            // B.
            check(runtime.Current.Positions["A"].X==77 && runtime.Current.Positions["B"].X==227, "sparse 226px differences cannot override authoritative 75px target");
            // FirstWrite is the fake clock reading at the first non-empty Write, so 3200 is a
            // lower bound on the stability wait before any icon is placed.
            check(runtime.FirstWrite>=3200 && first.Verified==2, "both pre-spacing and post-spacing stable windows precede coordinates; readback confirms");
            check(bytes.SequenceEqual(Store.Bytes(s)), "all original schema/profile/options bytes preserved");

            // OwnReadbackOffset shifts every written point by 2 on both axes, and that shift must
            // still be accepted as this write's own result.
            x=Observation(113,96); s=SettingsFor(x); runtime=new FakeRuntime(x){OwnReadbackOffset=2}; var offsetted=Run(s,runtime);
            check(offsetted.Complete && offsetted.Verified==2, "own tolerated readback rounding advances the actual cursor instead of reporting external change");
            // An 8px shift is outside tolerance and must produce a pending readback entry instead
            // of completing.
            x=Observation(113,96); s=SettingsFor(x); runtime=new FakeRuntime(x){OwnReadbackOffset=8}; var rejected=Run(s,runtime);
            check(!rejected.Complete && rejected.Pending.Any(p=>p.Contains("읽기 확인")), "out-of-tolerance own readback is explicit verification failure, not a fabricated user change");
            // AfterItem fires after each item is applied, so B is moved to 400,400 by someone else
            // while a write is being confirmed. The restore must stop and leave B there.
            x=Observation(113,96); s=SettingsFor(x); runtime=new FakeRuntime(x); runtime.AfterItem=r=>r.Current.Positions["B"]=new NativePoint(400,400);
            var changed=Run(s,runtime);
            check(!changed.Complete && runtime.Current.Positions["B"].X==400 && changed.Pending.Any(p=>p.Contains("다른 아이콘")), "another icon changing during own readback still stops subsequent writes");

            // At 144 DPI the intended spacing equals the live 113, so no spacing write happens and
            // A stays at its stored 115.
            x=Observation(113,144); s=SettingsFor(x); runtime=new FakeRuntime(x); var hi=Run(s,runtime);
            check(hi.Complete && runtime.SpacingWrites==0 && runtime.Current.Positions["A"].X==115, "113 is correct at actual 144DPI and must not be forced to 75");
            x=Observation(113,96); s=SettingsFor(x); runtime=new FakeRuntime(x);
            // Window and monitor DPI both switch to 144 once 600 fake ms have passed. The later
            // FirstWrite bound shows the stability wait restarted, and no 75 spacing write
            // follows.
            runtime.OnObserve=r=>{ if(r.ElapsedMilliseconds>=600){ r.Current.WindowDpi=144; r.Current.Monitors[0].Dpi=144; } };
            var resistant=Run(s,runtime);
            check(resistant.Complete && runtime.SpacingWrites==0 && runtime.FirstWrite>=2200, "DPI transition resets stabilization and recomputes intent");
            // BeforeSpacing runs before Require inside SetSpacing. The DPI flip makes Require
            // throw before SpacingWrites is incremented, hence the expected count of 0.
            x=Observation(113,96); s=SettingsFor(x); runtime=new FakeRuntime(x); runtime.BeforeSpacing=r=>{ r.Current.WindowDpi=144; r.Current.Monitors[0].Dpi=144; };
            var raced=Run(s,runtime);
            check(raced.Complete && runtime.SpacingWrites==0 && runtime.Current.LiveX==113, "generation change immediately before spacing write rejects the old 75px request");
            // Only the monitor DPI changes while the window stays at 96. That steady but
            // disagreeing pair must end in a DPI pending entry with no writes.
            x=Observation(113,96); s=SettingsFor(x); runtime=new FakeRuntime(x); runtime.OnObserve=r=>{ if(r.ElapsedMilliseconds>=600) r.Current.Monitors[0].Dpi=144; };
            var partial=Run(s,runtime);
            check(!partial.Complete && runtime.SpacingWrites==0 && runtime.PositionWrites==0 && partial.Pending.Any(p=>p.Contains("DPI")), "stable but inconsistent Explorer/monitor DPI waits finitely without writes");
            // Adds a second monitor at 144 DPI beside the 96 DPI primary, so no single list-view
            // spacing suits both.
            x=Observation(113,96); x.Monitors.Add(new LayoutMonitor{Name="second",Dpi=144,ScreenBounds=new Rectangle(1920,0,1920,1080),Bounds=new Rectangle(1920,0,1920,1080)});
            s=SettingsFor(x); runtime=new FakeRuntime(x); var mixed=Run(s,runtime);
            check(!mixed.Complete && runtime.SpacingWrites==0 && runtime.PositionWrites==0 && mixed.Pending.Any(p=>p.Contains("모니터별")), "mixed DPI is explicitly held before any global list-view spacing or position write");
            // Capture receives null as its first argument. It must take grid 113 from live
            // spacing, not from the 226px distance between A and B.
            x=Observation(113,96); runtime=new FakeRuntime(x); var capture=DesktopLayoutEngine.Capture(null,runtime);
            check(capture.GridX==113 && capture.GridY==113 && capture.Positions.Count==2 && runtime.SpacingWrites==0 && runtime.PositionWrites==0, "explicit capture records live spacing instead of sparse coordinate GCD without writing anything");
            // Every Observe resets live spacing to 113, undoing each spacing write. The restore
            // must give up after two attempts and write no coordinates.
            x=Observation(113,96); s=SettingsFor(x); runtime=new FakeRuntime(x); runtime.OnObserve=r=>{ r.Current.LiveX=113; r.Current.LiveY=113; };
            var loop=Run(s,runtime);
            check(!loop.Complete && runtime.SpacingWrites==2 && runtime.PositionWrites==0, "external spacing reversion cannot trigger unbounded reapplication");
            // Live spacing already matches 75, and each Observe bumps the window handle, so the
            // environment never settles. The fake clock must stop exactly at the 15-second
            // WaitSeconds budget.
            x=Observation(75,96); s=SettingsFor(x); runtime=new FakeRuntime(x); runtime.OnObserve=r=>r.Current.Window=new IntPtr(r.Current.Window.ToInt64()+1);
            var churn=Run(s,runtime);
            check(!churn.Complete && runtime.PositionWrites==0 && runtime.SpacingWrites==0 && runtime.ElapsedMilliseconds==15000, "continuous Explorer churn terminates at one finite budget without writes");
            // With no profiles the restore must neither write nor add a profile, which the Layouts
            // count check confirms.
            x=Observation(113,96); s=SettingsFor(x); s.Layouts.Clear(); runtime=new FakeRuntime(x);
            var none=Run(s,runtime); check(!none.Complete && runtime.SpacingWrites==0 && runtime.PositionWrites==0 && s.Layouts.Count==0, "no matching profile means no live write, capture or automatic profile save");
            // SpacingWrites is incremented before RefuseSpacing throws, so a refused attempt still
            // counts while coordinates stay untouched.
            x=Observation(113,96); s=SettingsFor(x); runtime=new FakeRuntime(x){RefuseSpacing=true}; var refused=Run(s,runtime);
            check(!refused.Complete && runtime.PositionWrites==0 && refused.Pending.Any(p=>p.Contains("denied")), "spacing setter failure blocks coordinates and reports pending");
            // Simulates a setter that returns but leaves live spacing unchanged. The IOException
            // carries the readback wording the check looks for.
            x=Observation(113,96); s=SettingsFor(x); runtime=new FakeRuntime(x){RejectSpacingReadback=true}; var unverifiedSpacing=Run(s,runtime);
            check(!unverifiedSpacing.Complete && runtime.PositionWrites==0 && !unverifiedSpacing.SpacingVerified && unverifiedSpacing.Pending.Any(p=>p.Contains("readback")), "SET return without matching live readback blocks all coordinate writes");
            // Only the first BeforeWrite flips DPI to 144, which makes Require throw at the first
            // coordinate write. The expected two spacing writes and final live 113 mean spacing
            // went to 75 and then back to 113, after which A lands at 115.
            x=Observation(113,96); s=SettingsFor(x); runtime=new FakeRuntime(x); int changes=0; runtime.BeforeWrite=r=>{ if(changes++==0){ r.Current.WindowDpi=144; r.Current.Monitors[0].Dpi=144; } };
            var lateChange=Run(s,runtime);
            check(lateChange.Complete && runtime.SpacingWrites==2 && runtime.Current.LiveX==113 && runtime.Current.Positions["A"].X==115, "write-time DPI race stops old writes and reobserves the new generation");
            // Spacing is already 75, so Write is reached directly. Moving A before Require makes
            // the position comparison fail, and PositionWrites stays 0 because the throw comes
            // before the counter.
            x=Observation(75,96); s=SettingsFor(x); runtime=new FakeRuntime(x); runtime.BeforeWrite=r=>r.Current.Positions["A"]=new NativePoint(400,400);
            var concurrent=Run(s,runtime);
            check(!concurrent.Complete && runtime.PositionWrites==0 && runtime.Current.Positions["A"].X==400, "concurrent user move is preserved instead of overwritten");
            // RefusePositions skips updating Current, so readback never shows the target and the
            // restore must not report both icons verified.
            x=Observation(75,96); s=SettingsFor(x); runtime=new FakeRuntime(x){RefusePositions=true};
            var noReadback=Run(s,runtime); check(!noReadback.Complete && noReadback.Verified!=2 && runtime.ElapsedMilliseconds<=15000, "setter success without coordinate readback is not completion");
            // Every Observe throws TimeoutException, which must surface as a pending timeout
            // entry.
            x=Observation(75,96); s=SettingsFor(x); runtime=new FakeRuntime(x); runtime.OnObserve=r=>{throw new TimeoutException("fake native timeout");};
            var timedOut=Run(s,runtime); check(!timedOut.Complete && runtime.PositionWrites==0 && timedOut.Pending.Any(p=>p.Contains("timeout")), "native timeout returns a non-success result without retry storm");
            // An X of 4000 lies past the 1920px monitor width.
            x=Observation(75,96); s=SettingsFor(x); s.Layouts[0].Positions[0].X=4000; runtime=new FakeRuntime(x);
            var outside=Run(s,runtime); check(!outside.Complete && runtime.PositionWrites==0, "out-of-monitor stored coordinates preserve the profile and stop before writes");
            // B at 116,116 is one pixel from A's 115,115, so both fall into the same cell. The
            // hold is required before even the spacing write.
            x=Observation(113,96); s=SettingsFor(x); s.Layouts[0].Positions[1].X=116; s.Layouts[0].Positions[1].Y=116; runtime=new FakeRuntime(x);
            var collision=Run(s,runtime); check(!collision.Complete && runtime.PositionWrites==0 && runtime.SpacingWrites==0 && collision.Pending.Any(p=>p.Contains("겹칩니다")), "distinct source icons rounding into one target cell are held before spacing or coordinate writes");
            // Zeroed grid fields make this a legacy profile. With these A and B coordinates, the
            // restore must hold with a sparse pending entry rather than choose a spacing.
            x=Observation(113,96); s=SettingsFor(x); s.Layouts[0].GridX=0; s.Layouts[0].GridY=0; runtime=new FakeRuntime(x);
            var ambiguous=Run(s,runtime); check(!ambiguous.Complete && runtime.SpacingWrites==0 && runtime.PositionWrites==0 && ambiguous.Pending.Any(p=>p.Contains("희소")), "ambiguous legacy sparse profile is preserved and held rather than guessing source DPI or missing cell count");

            var monitor=new LayoutMonitor{Name="negative", Bounds=new Rectangle(-1920,-200,1920,1080)};
            // The monitor starts at -1920,-200, and icon A is stored 115 past each of its edges.
            var negativeObservation=Observation(75,96); negativeObservation.Monitors=new List<LayoutMonitor>{monitor}; negativeObservation.Positions.Clear(); negativeObservation.Positions["A"]=new NativePoint(-1805,-85);
            // The expected -1843 and -123 equal the monitor origin plus 2 plus one 75px cell on
            // each axis. The negative origin is thus added back after rescaling.
            var normalized=LayoutStability.Normalize(new LayoutProfile{GridX=113,GridY=113,OriginX=3,OriginY=28,Positions=new List<IconPosition>{new IconPosition{Name="A",X=-1805,Y=-85}}},negativeObservation,new List<NativePoint>{new NativePoint(2,2)});
            check(normalized[0].X==-1843 && normalized[0].Y==-123, "negative monitor origin is retained when scaling local cell indices");
            var evacuationProfile=new LayoutProfile{Positions=new List<IconPosition>{new IconPosition{Name="A",X=-100,Y=0}}};
            // A and an unrelated icon share -100,0, which lies in neither rectangle because
            // Rectangle.Contains excludes the right edge at -500+400.
            var evacuationOld=new Dictionary<string,NativePoint>{{"A",new NativePoint(-100,0)},{"other",new NativePoint(-100,0)}};
            var monitorRegions=new[]{ new Rectangle(-500,-200,400,400), new Rectangle(100,100,300,300) };
            var evacuation=DesktopLayoutEngine.BuildEvacuationPlan(evacuationProfile,evacuationOld,monitorRegions,75,75);
            // Only A, the profile icon, gets an evacuation target, and that target must fall
            // inside one of the two monitor rectangles.
            check(evacuation.Count==1 && evacuation.Values.All(p=>monitorRegions.Any(r=>r.Contains(p.X,p.Y))), "evacuation uses actual monitor regions and never a gap in the virtual bounding box");
            var incorrectlyExpanded=new LayoutProfile { Positions=new List<IconPosition>{ new IconPosition{Name="A",X=0,Y=0}, new IconPosition{Name="B",X=113,Y=113} } };
            var oldPositions=new Dictionary<string,NativePoint>{ {"A",new NativePoint(0,0)}, {"B",new NativePoint(226,226)} };
            // Old positions 0 and 226 are 226 apart, yet B's stored 113 must map to the caller's
            // 75 target.
            var corrected=DesktopLayoutEngine.NormalizeGrid(incorrectlyExpanded,oldPositions,75,75);
            check(corrected[1].X==75,"legacy helper no longer overwrites caller target with current coordinate GCD");
            var legacyProfile=new LayoutProfile { Positions=new List<IconPosition>{ new IconPosition{Name="A",X=90,Y=2}, new IconPosition{Name="B",X=90,Y=308}, new IconPosition{Name="C",X=166,Y=308}, new IconPosition{Name="D",X=1686,Y=104} } };
            var legacyOld=new Dictionary<string,NativePoint>{ {"A",new NativePoint(92,2)}, {"B",new NativePoint(92,281)}, {"C",new NativePoint(168,281)}, {"D",new NativePoint(1688,95)} };
            // Fixture with spacing 76 by 93, where the stored points are expected to land exactly
            // on the old live positions of B and D.
            var legacy=DesktopLayoutEngine.NormalizeGrid(legacyProfile,legacyOld,76,93);
            check(legacy[1].X==92 && legacy[1].Y==281 && legacy[3].X==1688 && legacy[3].Y==95, "existing Version1 profile without Grid fields retains the established legacy conversion fixture");
            // Runs the legacy fixture end to end, with live spacing 76 by 93 and the old positions
            // as the live desktop. No spacing write is expected, and B and D must end at their old
            // coordinates.
            x=Observation(76,96); x.LiveY=93; x.StoredX=-1140; x.StoredY=-1395; x.Positions=legacyOld; s=SettingsFor(x); s.Layouts[0].GridX=0; s.Layouts[0].GridY=0; s.Layouts[0].Positions=legacyProfile.Positions; runtime=new FakeRuntime(x);
            var e2eLegacy=Run(s,runtime);
            check(e2eLegacy.Complete && runtime.SpacingWrites==0 && runtime.Current.Positions["B"].Y==281 && runtime.Current.Positions["D"].X==1688, "Version1 without Grid fields also completes through the actual fake Restore pipeline and preserves bytes");
            return passed;
        }
        /// <summary>
        /// In-memory ILayoutRuntime. Current is the simulated desktop, the Action hooks let
        /// scenarios mutate it at fixed points, the flags force failures, and the counters record
        /// what the restore attempted.
        /// </summary>
        private sealed class FakeRuntime : ILayoutRuntime
        {
            internal LayoutObservation Current; internal Action<FakeRuntime> OnObserve,BeforeWrite,BeforeSpacing,AfterItem;
            internal bool RefuseSpacing,RejectSpacingReadback,RefusePositions; internal int OwnReadbackOffset;
            internal int SpacingWrites,PositionWrites; public long ElapsedMilliseconds {get;private set;}
            internal long FirstWrite=-1;
            internal FakeRuntime(LayoutObservation current){Current=current;}
            /// <summary>
            /// Advances the fake clock by at least 1 ms, so even zero-length waits make progress
            /// and no loop can spin without time passing.
            /// </summary>
            public void Delay(int milliseconds){ElapsedMilliseconds+=Math.Max(1,milliseconds);}
            /// <summary>
            /// Runs the OnObserve hook before reading state, so scenarios can change the desktop
            /// between any two observations.
            /// </summary>
            public LayoutObservation Observe(){ if(OnObserve!=null)OnObserve(this); return Current.AfterWrite(new Dictionary<string,NativePoint>()); }
            /// <summary>
            /// Acts like a guarded native write. A changed EnvironmentKey raises
            /// LayoutEnvironmentChangedException and any moved icon raises IOException, both before
            /// anything is written.
            /// </summary>
            private void Require(LayoutObservation expected)
            {
                if(Current.EnvironmentKey!=expected.EnvironmentKey) throw new LayoutEnvironmentChangedException(null);
                if(!LayoutStability.SamePositions(Current.Positions,expected.Positions)) throw new IOException("동시 위치 변경 · 보존");
            }
            public void SetSpacing(LayoutObservation expected,int x,int y)
            {
                if(BeforeSpacing!=null)BeforeSpacing(this);
                Require(expected); SpacingWrites++; if(RefuseSpacing)throw new IOException("fake spacing denied");
                if(RejectSpacingReadback)throw new IOException("fake spacing setter returned, but readback refused");
                // Reached only when neither failure flag is set, so live spacing changes only on
                // an accepted write.
                Current.LiveX=x; Current.LiveY=y;
            }
            public LayoutObservation Write(LayoutObservation expected,IDictionary<string,NativePoint> positions)
            {
                if(BeforeWrite!=null)BeforeWrite(this); Require(expected);
                // An empty batch only observes and is not counted. PositionWrites counts calls,
                // not icons.
                if(positions.Count==0)return Observe(); if(FirstWrite<0)FirstWrite=ElapsedMilliseconds; PositionWrites++;
                LayoutObservation current=expected;
                foreach(var pair in positions)
                {
                    // Each item is checked against the observation confirmed for the previous
                    // item, not the original one, so the fake's own earlier writes are not taken
                    // for foreign changes.
                    Require(current);
                    if(!RefusePositions)Current=Current.AfterWrite(new Dictionary<string,NativePoint>{{pair.Key,new NativePoint(pair.Value.X+OwnReadbackOffset,pair.Value.Y+OwnReadbackOffset)}});
                    if(AfterItem!=null)AfterItem(this);
                    // Confirm compares a fresh Observe with the requested point for this key, and
                    // its result becomes the baseline for the next item.
                    current=LayoutWriteVerification.Confirm(current,Observe(),pair.Key,pair.Value);
                }
                return current;
            }
        }
    }
}
