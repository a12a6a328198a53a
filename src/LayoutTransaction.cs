/*
 * Models one snapshot of the desktop window, monitors, spacing and icon positions, and checks a
 * single position write against it. Its string keys compare snapshots at growing depth: DisplayKey
 * covers only the monitor layout, ContextKey adds window, process and DPI context, EnvironmentKey
 * adds live spacing, and StableKey adds every position. Confirm takes the snapshot from before a
 * write and a fresh one from after it. It throws unless only the written icon moved and that icon
 * landed near the requested point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace TorvaRix.IconArrange
{
    internal sealed class LayoutEnvironmentChangedException:IOException
    {
        internal LayoutEnvironmentChangedException(string message=null):base(message??"적용 중 Explorer·DPI·화면·간격 또는 아이콘이 바뀌었습니다. 쓰기를 중단하고 다시 확인합니다."){}
    }
    internal sealed class LayoutMonitor
    {
        internal string Name;
        internal Rectangle ScreenBounds;
        internal Rectangle Bounds;
        internal uint Dpi;
        internal bool Primary;
    }
    internal sealed class LayoutObservation
    {
        internal List<LayoutMonitor> Monitors=new List<LayoutMonitor>();
        internal Dictionary<string,NativePoint> Positions=new Dictionary<string,NativePoint>(StringComparer.CurrentCultureIgnoreCase);
        internal IntPtr Window;internal uint ProcessId;internal uint WindowDpi;internal long ProcessStarted;
        internal int StoredX,StoredY,LiveX,LiveY;internal Rectangle Client;
        /// <summary>
        /// Monitors are sorted by name so the key does not depend on enumeration order, and ":P"
        /// marks the primary monitor.
        /// </summary>
        internal string DisplayKey{get{return string.Join("|",Monitors.OrderBy(m=>m.Name,StringComparer.OrdinalIgnoreCase).Select(m=>m.Name+":"+m.ScreenBounds.X+","+m.ScreenBounds.Y+","+m.ScreenBounds.Width+"x"+m.ScreenBounds.Height+(m.Primary?":P":"")));}}
        internal string ContextKey{get{return Window.ToInt64()+"/"+ProcessId+"/"+ProcessStarted+"/"+WindowDpi+"/"+StoredX+"/"+StoredY+"/"+Client+"/"+
            string.Join("|",Monitors.OrderBy(m=>m.Name,StringComparer.OrdinalIgnoreCase).Select(m=>m.Name+m.ScreenBounds+m.Bounds+"/"+m.Dpi));}}
        internal string EnvironmentKey{get{return ContextKey+"/"+LiveX+"/"+LiveY;}}
        /// <summary>
        /// Unlike ContextKey, this key omits DPI and monitor names and keeps monitor enumeration
        /// order.
        /// </summary>
        internal string AnchorKey{get{return Window.ToInt64()+"/"+ProcessId+"/"+ProcessStarted+"/"+Client+"/"+StoredX+"/"+StoredY+"/"+
            string.Join("|",Monitors.Select(m=>m.ScreenBounds+""+m.Bounds));}}
        /// <summary>
        /// Each name is prefixed with its length, so names that contain the separators cannot make
        /// two different layouts produce the same key.
        /// </summary>
        internal string StableKey{get{return EnvironmentKey+"/"+string.Join("|",Positions.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>p.Key.Length+":"+p.Key+":"+p.Value.X+","+p.Value.Y));}}
        /// <summary>
        /// Returns a copy with its own position map and monitor list, so changing the copy leaves
        /// this snapshot unchanged; written entries overwrite or add positions in the copy.
        /// </summary>
        internal LayoutObservation AfterWrite(IDictionary<string,NativePoint> written)
        {
            var clone=(LayoutObservation)MemberwiseClone();clone.Positions=new Dictionary<string,NativePoint>(Positions,StringComparer.CurrentCultureIgnoreCase);
            clone.Monitors=Monitors.Select(m=>new LayoutMonitor{Name=m.Name,ScreenBounds=m.ScreenBounds,Bounds=m.Bounds,Dpi=m.Dpi,Primary=m.Primary}).ToList();
            foreach(var item in written)clone.Positions[item.Key]=item.Value;return clone;
        }
    }
    internal static class LayoutWriteVerification
    {
        internal static LayoutObservation Confirm(LayoutObservation before,LayoutObservation actual,string name,NativePoint requested)
        {
            // Any change of environment aborts the check before positions are compared.
            if(before.EnvironmentKey!=actual.EnvironmentKey)throw new LayoutEnvironmentChangedException();
            if(before.Positions.Count!=actual.Positions.Count||before.Positions.Keys.Any(k=>!actual.Positions.ContainsKey(k)))
                throw new IOException("쓰기 확인 중 아이콘 목록이 바뀌었습니다. 추가 위치 쓰기를 중단했습니다.");
            // Every icon other than the written one must be at exactly its previous coordinates.
            foreach(var item in before.Positions.Where(p=>!string.Equals(p.Key,name,StringComparison.CurrentCultureIgnoreCase)))
                if(actual.Positions[item.Key].X!=item.Value.X||actual.Positions[item.Key].Y!=item.Value.Y)
                    throw new IOException("다른 아이콘의 위치가 함께 바뀌었습니다. 추가 쓰기를 중단하고 현재 상태를 보존합니다.");
            NativePoint after;
            // Differences are computed as long to avoid int overflow, and the written icon must
            // land within 4 pixels of the request on each axis.
            if(!actual.Positions.TryGetValue(name,out after)||Math.Abs((long)after.X-requested.X)>4||Math.Abs((long)after.Y-requested.Y)>4)
                throw new IOException("Explorer 위치 읽기 확인이 요청 범위를 벗어났습니다. 외부 변경으로 단정하지 않고 추가 적용을 중단합니다.");
            // Returns an independent copy of the fresh snapshot.
            return actual.AfterWrite(new Dictionary<string,NativePoint>());
        }
    }
}
