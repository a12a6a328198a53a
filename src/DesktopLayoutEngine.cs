/*
 * Captures the live desktop icon layout into a saved profile and turns saved profiles back into
 * target coordinates. Capture waits for a stable observation, then records grid spacing, grid
 * origin and every icon position except disabled names. ReplaceProfile and SelectProfile key
 * stored profiles by display geometry, and SelectProfile prefers the newest. NormalizeGrid
 * rescales a profile onto the current spacing by snapping each saved point to a cell index.
 * BuildEvacuationPlan finds free cells for icons that sit on slots a profile wants, so those slots
 * can be cleared before restoring.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace TorvaRix.IconArrange
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativePoint { internal int X; internal int Y; internal NativePoint(int x,int y){X=x;Y=y;} }
    internal sealed class ProfileSelection
    {
        internal readonly LayoutProfile Profile;
        internal readonly string Match;
        internal ProfileSelection(LayoutProfile profile,string match){Profile=profile;Match=match;}
    }
    internal static class DesktopLayoutEngine
    {
        /// <summary>
        /// Creates a runtime for a single capture and disposes it once the capture returns.
        /// </summary>
        internal static LayoutProfile Capture(Settings settings=null)
        {using(var runtime=new DesktopLayoutRuntime(15)){return Capture(settings,runtime);}}
        internal static LayoutProfile Capture(Settings settings,ILayoutRuntime runtime)
        {
            // The deadline handed to the stability wait is 15 seconds past the runtime's current
            // clock.
            var observed=LayoutStability.WaitStable(runtime,runtime.ElapsedMilliseconds+15000);
            // Excluded names only filter the saved list, so the origins below are still computed
            // from every visible icon.
            var current=observed.Positions;var excluded=DisabledNames(settings);
            // Positions are sorted case-insensitively by name, so a saved profile always lists its
            // icons in the same order.
            return new LayoutProfile{DisplayKey=observed.DisplayKey,SavedUtc=DateTime.UtcNow.ToString("O"),
                GridX=observed.LiveX,GridY=observed.LiveY,
                OriginX=GridOrigin(current.Values.Select(x=>x.X),observed.LiveX),OriginY=GridOrigin(current.Values.Select(x=>x.Y),observed.LiveY),
                Positions=current.Where(x=>!excluded.Contains(x.Key)).Select(x=>new IconPosition{Name=x.Key,X=x.Value.X,Y=x.Value.Y}).OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase).ToList()};
        }
        /// <summary>
        /// The wait argument is 15 unless WaitForLateIcons is set; then WaitSeconds is clamped to
        /// 0..300 and raised to at least 15, so WaitSeconds 500 gives 300 and 5 gives 15.
        /// </summary>
        internal static LayoutApplyResult Restore(Settings settings)
        {using(var runtime=new DesktopLayoutRuntime(Math.Max(15,settings.WaitForLateIcons?Math.Min(300,Math.Max(0,settings.WaitSeconds)):15)))
        {return LayoutStability.Restore(settings,runtime,DisabledNames(settings));}}
        /// <summary>
        /// Collects icons that are turned off or whose Id is not available, by configured Name and
        /// by file name without extension, compared case-insensitively; null settings yield an
        /// empty set.
        /// </summary>
        internal static HashSet<string> DisabledNames(Settings settings)
        {
            var disabled=new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            if(settings==null)return disabled;
            foreach(var item in settings.Icons.Where(x=>!x.Enabled||!Inventory.IsAvailable(x.Id)))
            {
                if(!string.IsNullOrWhiteSpace(item.Name))disabled.Add(item.Name);
                if(!string.IsNullOrWhiteSpace(item.FileName))disabled.Add(Path.GetFileNameWithoutExtension(item.FileName));
            }
            return disabled;
        }
        internal static void ReplaceProfile(Settings settings,LayoutProfile profile)
        {
            // Every profile with the same geometry key is removed before the new one is added, so
            // exactly one profile per geometry remains afterwards.
            var geometry=Store.DisplayGeometryKey(profile.DisplayKey);
            settings.Layouts.RemoveAll(x=>string.Equals(Store.DisplayGeometryKey(x.DisplayKey),geometry,StringComparison.OrdinalIgnoreCase));
            settings.Layouts.Add(profile);
        }
        internal static List<IconPosition> NormalizeGrid(LayoutProfile profile,IDictionary<string,NativePoint> current,int targetX,int targetY)
        {
            // Spacing under 32 pixels is rejected before it is used as a grid step.
            if(targetX<32||targetY<32)throw new InvalidDataException("목표 아이콘 간격을 확인하세요.");
            // A stored grid step of 48 or more is used as is; otherwise the step is inferred from
            // the saved positions, falling back to the target spacing.
            int sourceX=profile.GridX>=48?profile.GridX:InferSpacing(profile.Positions.Select(x=>x.X),targetX);
            int sourceY=profile.GridY>=48?profile.GridY:InferSpacing(profile.Positions.Select(x=>x.Y),targetY);
            int sourceOriginX=profile.GridX>=48?profile.OriginX:GridOrigin(profile.Positions.Select(x=>x.X),sourceX);
            int sourceOriginY=profile.GridY>=48?profile.OriginY:GridOrigin(profile.Positions.Select(x=>x.Y),sourceY);
            // The target origin comes from where icons sit now, not from the profile.
            int targetOriginX=GridOrigin(current.Values.Select(x=>x.X),targetX),targetOriginY=GridOrigin(current.Values.Select(x=>x.Y),targetY);
            // Each point is snapped to the nearest source cell index and placed at that index on
            // the target grid. For example, source spacing 75 with origin 10 maps x=160 to index
            // 2, which becomes 185 at target spacing 90 with origin 5.
            return profile.Positions.Select(x=>new IconPosition{Name=x.Name,X=targetOriginX+(int)Math.Round((double)(x.X-sourceOriginX)/sourceX)*targetX,
                Y=targetOriginY+(int)Math.Round((double)(x.Y-sourceOriginY)/sourceY)*targetY}).ToList();
        }
        /// <summary>
        /// Returns the residue modulo spacing that the most values share, and ties go to the
        /// smaller residue. Negative values are folded into range, so -65 with spacing 75 gives 10.
        /// Empty input or non-positive spacing gives 0.
        /// </summary>
        internal static int GridOrigin(IEnumerable<int> values,int spacing)
        {
            if(spacing<=0)return 0;
            var residues=values.Select(value=>((value%spacing)+spacing)%spacing).ToList();
            return residues.Count==0?0:residues.GroupBy(x=>x).OrderByDescending(x=>x.Count()).ThenBy(x=>x.Key).First().Key;
        }
        /// <summary>
        /// The step is the greatest common divisor of gaps between sorted distinct values: 20, 95
        /// and 245 give gaps 75 and 150, so 75. Fewer than two distinct values leave the divisor at
        /// 0, and any result outside 48..512 returns the fallback.
        /// </summary>
        internal static int InferSpacing(IEnumerable<int> values,int fallback)
        {
            var ordered=values.Distinct().OrderBy(x=>x).ToList();int divisor=0;
            for(int i=1;i<ordered.Count;i++)divisor=GreatestCommonDivisor(divisor,ordered[i]-ordered[i-1]);
            return divisor<48||divisor>512?fallback:divisor;
        }
        static int GreatestCommonDivisor(int left,int right)
        {
            left=Math.Abs(left);right=Math.Abs(right);
            while(right!=0){int remainder=left%right;left=right;right=remainder;}
            return left;
        }
        /// <summary>
        /// Picks the newest profile with the same display geometry key. The match label records
        /// whether the full display key also matched, and the profile is null when nothing matches.
        /// </summary>
        internal static ProfileSelection SelectProfile(Settings settings,string displayKey)
        {
            string geometry=Store.DisplayGeometryKey(displayKey);
            var selected=settings.Layouts.Where(x=>string.Equals(Store.DisplayGeometryKey(x.DisplayKey),geometry,StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x=>ParseUtc(x.SavedUtc)).FirstOrDefault();
            if(selected==null)return new ProfileSelection(null,"없음");
            return new ProfileSelection(selected,string.Equals(selected.DisplayKey,displayKey,StringComparison.OrdinalIgnoreCase)?"최신 정확 일치":"최신 화면 구조 일치");
        }
        /// <summary>
        /// Timestamps that cannot be parsed become MinValue, so such profiles sort after any dated
        /// one.
        /// </summary>
        static DateTime ParseUtc(string value){DateTime parsed;return DateTime.TryParse(value,out parsed)?parsed:DateTime.MinValue;}
        /// <summary>
        /// Uses a four-pixel tolerance on each axis to decide that an icon already sits at its
        /// target.
        /// </summary>
        static bool Close(NativePoint left,NativePoint right){return Math.Abs(left.X-right.X)<=4&&Math.Abs(left.Y-right.Y)<=4;}
        internal static Dictionary<string,NativePoint> BuildEvacuationPlan(LayoutProfile profile,IDictionary<string,NativePoint> current,Rectangle bounds,int spacingX,int spacingY)
        {return BuildEvacuationPlan(profile,current,new[]{bounds},spacingX,spacingY);}
        internal static Dictionary<string,NativePoint> BuildEvacuationPlan(LayoutProfile profile,IDictionary<string,NativePoint> current,IEnumerable<Rectangle> monitorBounds,int spacingX,int spacingY)
        {
            if(spacingX<32||spacingY<32)throw new InvalidDataException("빈 자리 계산의 간격 오류");
            Rectangle[] bounds=monitorBounds.Where(b=>b.Width>0&&b.Height>0).ToArray();
            // Two points conflict when they are closer than half a grid step, and at least 12
            // pixels, on both axes.
            Func<NativePoint,NativePoint,bool> Near=delegate(NativePoint left,NativePoint right){
                return Math.Abs(left.X-right.X)<Math.Max(12,spacingX/2)&&Math.Abs(left.Y-right.Y)<Math.Max(12,spacingY/2);
            };
            // ToDictionary throws if the profile holds two names that are equal under
            // case-insensitive comparison.
            var desired=profile.Positions.ToDictionary(x=>x.Name,x=>new NativePoint(x.X,x.Y),StringComparer.CurrentCultureIgnoreCase);
            var reserved=desired.Values.ToList();
            // A blocker is any current icon near a desired slot that is either absent from the
            // profile or not already within four pixels of its own target.
            var blockers=current.Where(pair=>reserved.Any(point=>Near(pair.Value,point)) &&
                (!desired.TryGetValue(pair.Key,out var target)||!Close(pair.Value,target))).Select(pair=>pair.Key).ToList();
            // Occupied cells are all desired slots plus every current icon that is not going to
            // move.
            var occupied=reserved.Concat(current.Where(pair=>!blockers.Contains(pair.Key,StringComparer.CurrentCultureIgnoreCase)).Select(pair=>pair.Value)).ToList();
            var result=new Dictionary<string,NativePoint>(StringComparer.CurrentCultureIgnoreCase);
            foreach(var name in blockers)
            {
                NativePoint? found=null;
                foreach(var workArea in bounds)
                {
                    // Scans each work area column by column from the right edge leftward, and
                    // within a column from the bottom upward. Here y steps horizontally and x
                    // vertically, and the candidate is built as (y, x).
                    for(int y=workArea.Right-spacingX;y>=workArea.Left&&found==null;y-=spacingX){for(int x=workArea.Bottom-spacingY;x>=workArea.Top;x-=spacingY)
                    {
                        // Candidates outside the signed 16-bit range are skipped.
                        if(y<short.MinValue||y>short.MaxValue||x<short.MinValue||x>short.MaxValue)continue;
                        var candidate=new NativePoint(y,x);if(occupied.All(point=>!Near(point,candidate))){found=candidate;break;}
                    }}
                    if(found!=null)break;
                }
                // If no monitor has a free cell for one blocker, the whole plan fails instead of
                // returning a partial result.
                if(found==null)throw new IOException("저장된 아이콘 자리를 비울 안전한 위치가 없습니다.");
                // Each chosen cell is marked occupied, so later blockers receive different cells.
                result[name]=found.Value;occupied.Add(found.Value);
            }
            return result;
        }
    }
}
