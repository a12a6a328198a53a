/*
 * Checks the profile bookkeeping of DesktopLayoutEngine and the per-role lease from
 * Program.TryLock. Each Run throws on its first failed check and otherwise returns PASS lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace TorvaRix.IconArrange
{
    internal static class DesktopLayoutEngineTests
    {
        internal static List<string> Run()
        {
            var passed=new List<string>();Action<bool,string> check=(ok,name)=>{if(!ok)throw new Exception("FAIL layout profiles: "+name);passed.Add("PASS "+name);};
            // one and renamed share the geometry 0,0,1920x1080:P and differ only in the device
            // name, while two adds a second display, so it is a different geometry.
            const string one=@"\\.\DISPLAY1:0,0,1920x1080:P",renamed=@"\\.\DISPLAY7:0,0,1920x1080:P",two=@"\\.\DISPLAY1:0,0,1920x1080:P|\\.\DISPLAY2:1920,0,1280x1024";
            Func<string,string,LayoutProfile> profile=(key,saved)=>new LayoutProfile{DisplayKey=key,SavedUtc=saved};
            var settings=new Settings{Layouts=new List<LayoutProfile>{profile(one,"2026-01-01T00:00:00Z"),profile(two,"2026-01-01T00:00:00Z")}};
            var replacement=profile(renamed,"2026-02-01T00:00:00Z");DesktopLayoutEngine.ReplaceProfile(settings,replacement);
            // The profile keyed one shares its geometry with renamed and is replaced, while the
            // two-display profile stays, which keeps the count at 2.
            check(settings.Layouts.Count==2&&settings.Layouts.Contains(replacement)&&settings.Layouts.All(x=>x.DisplayKey!=one),"ReplaceProfile keeps one profile per display geometry");
            // All three profiles share a key; they were saved at 08:00, at 09:00 and with an empty
            // time, and the empty one must not win.
            var newest=profile(one,"2026-03-01T09:00:00Z");var choices=new Settings{Layouts=new List<LayoutProfile>{profile(one,"2026-03-01T08:00:00Z"),newest,profile(one,"")}};
            // renamed has no exact profile in choices, so it can only find a profile by matching
            // geometry.
            var exact=DesktopLayoutEngine.SelectProfile(choices,one);var geometry=DesktopLayoutEngine.SelectProfile(choices,renamed);
            check(exact.Profile==newest&&geometry.Profile==newest,"SelectProfile takes the newest profile of the display geometry");
            check(exact.Match=="최신 정확 일치"&&geometry.Match=="최신 화면 구조 일치","SelectProfile reports an exact or a geometry match");
            // choices holds only single-display profiles, so the two-display key finds none.
            var none=DesktopLayoutEngine.SelectProfile(choices,two);check(none.Profile==null&&none.Match=="없음","SelectProfile reports 없음 when no profile fits");
            var disabled=DesktopLayoutEngine.DisabledNames(new Settings{Icons=new List<ManagedIcon>{new ManagedIcon{Id="builtin:sound",Name="사운드 설정",FileName="Sound.lnk",Enabled=false},new ManagedIcon{Id="library:On.url",Name="On",FileName="On.url"}}});
            // Only the disabled sound entry contributes: its Name and Sound, taken from Sound.lnk;
            // the On entry adds nothing.
            check(disabled.SetEquals(new[]{"사운드 설정","Sound"}),"DisabledNames holds the name and the extensionless file name of turned-off icons");
            return passed;
        }
    }
    /// <summary>
    /// Each Run returns PASS lines and throws on the first failed check.
    /// </summary>
    internal static class WorkLeaseTests
    {
        internal static List<string> Run()
        {
            var passed=new List<string>();Action<bool,string> check=(ok,name)=>{if(!ok)throw new Exception("FAIL one run per role: "+name);passed.Add("PASS "+name);};
            // Each attempt runs on its own thread and releases there, as Main does.
            Func<string,bool> other=role=>{bool taken=false;var thread=new Thread(()=>{using(var lease=Program.TryLock(role))taken=lease!=null;});thread.Start();thread.Join();return taken;};
            // The test thread holds the role for the whole block, and disposing the lease at the
            // end frees it again.
            using(var held=Program.TryLock("SelfTest"))
            {
                // held must be non-null as well, which shows the role was free before this test
                // took it.
                check(held!=null&&!other("SelfTest"),"a second holder of a held role gets null");
                check(other("SelfTest.Other"),"another role stays free");
            }
            // The other-thread attempt is made after the using block has disposed held.
            check(other("SelfTest"),"a released role can be taken again");
            return passed;
        }
    }
}
