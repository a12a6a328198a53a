/*
 * Reads desktop icon positions and writes new ones only while the screen still matches the last
 * observation. Spacing changes and writes re-check the environment key and positions first, and
 * throw rather than overwrite changes made meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
namespace TorvaRix.IconArrange {
 sealed class DesktopLayoutRuntime:ILayoutRuntime,IDisposable{
  readonly Stopwatch clock=Stopwatch.StartNew();
  readonly IDisposable scope;
  /// <summary>
  /// The scope is given a callback for the milliseconds left of the budget, clamped at zero: 30
  /// seconds with 31,000 ms elapsed gives 0. The 1000L keeps the multiplication in long.
  /// </summary>
  internal DesktopLayoutRuntime(int seconds){scope=DesktopListView.NativeScope(()=>(int)Math.Max(0,seconds*1000L-clock.ElapsedMilliseconds));}
  public long ElapsedMilliseconds{get{return clock.ElapsedMilliseconds;}}
  public void Delay(int milliseconds){if(milliseconds>0)Thread.Sleep(milliseconds);}
  /// <summary>
  /// The environment is read again after the positions, so a change during the read throws instead
  /// of returning mixed state.
  /// </summary>
  public LayoutObservation Observe(){var o=DesktopListView.ObserveEnvironment();o.Positions=DesktopListView.ReadAt(o.Window);if(DesktopListView.ObserveEnvironment().EnvironmentKey!=o.EnvironmentKey)throw new LayoutEnvironmentChangedException(null);return o;}
  void Require(LayoutObservation expected){var now=Observe();if(now.EnvironmentKey!=expected.EnvironmentKey)throw new LayoutEnvironmentChangedException(null);
   if(!LayoutStability.SamePositions(now.Positions,expected.Positions))throw new IOException("다른 작업 또는 사용자가 아이콘을 변경했습니다. 현재 위치를 덮어쓰지 않고 이번 적용을 중단했습니다.");}
  public void SetSpacing(LayoutObservation expected,int x,int y){Require(expected);DesktopListView.SetLiveSpacing(expected,x,y);
   // A reported live spacing within 1 of the request counts as confirmed.
   var now=DesktopListView.ObserveEnvironment();if(now.ContextKey!=expected.ContextKey)throw new LayoutEnvironmentChangedException(null);if(Math.Abs(now.LiveX-x)>1||Math.Abs(now.LiveY-y)>1)throw new IOException("Explorer가 비영구 간격 변경을 확인해 주지 않았습니다. 위치 적용을 중단했습니다.");}
  public LayoutObservation Write(LayoutObservation expected,IDictionary<string,NativePoint> positions){
   var cursor=expected;
   // Both lambdas share cursor, and each confirmed point replaces it, so later Require checks
   // include the icons already written.
   DesktopListView.WriteAt(expected.Window,positions,()=>Require(cursor),(name,point)=>cursor=LayoutWriteVerification.Confirm(cursor,Observe(),name,point));
   Require(cursor);return cursor;}
  public void Dispose(){scope.Dispose();}}
}
