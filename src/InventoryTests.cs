/*
 * Runs Inventory.Merge on a library holding one shortcut in a subfolder and one text file, with
 * injected predicates in place of real file, folder and shell-visibility probes. The checks cover
 * which built-ins appear, how library entries are named and ordered, and what a later merge keeps
 * from saved settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace TorvaRix.IconArrange
{
    internal static class InventoryTests
    {
        internal static List<string> Run(string root)
        {
            var passed=new List<string>();Action<bool,string> check=(ok,name)=>{if(!ok)throw new Exception("FAIL inventory: "+name);passed.Add("PASS "+name);};
            string dir=Store.SelectDirectory(Path.Combine(root,"inventory"),null,true,false),library=Store.Library(dir);
            // notes.txt must be skipped; the check below allows exactly one library: entry.
            Directory.CreateDirectory(Path.Combine(library,"Sub"));File.WriteAllText(Path.Combine(library,"Sub","A.lnk"),"a");File.WriteAllText(Path.Combine(library,"notes.txt"),"not an icon");
            // Only the SSD game folder signal is present; the server one needs G:\Gamez.
            Func<string,bool> applyFiles=path=>path==Inventory.ApplyExePath||path==Inventory.ApplyIniPath,ssdFolder=path=>path==@"E:\Gamez";
            // SingleOrDefault throws when an Id appears twice, so a duplicate entry also stops the
            // suite.
            Func<Settings,string,ManagedIcon> find=(s,id)=>s.Icons.SingleOrDefault(x=>x.Id==id);
            // The last predicate stands for the current shell visibility: only builtin:this-pc
            // counts as shown.
            var settings=new Settings();Inventory.Merge(settings,dir,applyFiles,ssdFolder,id=>id=="builtin:this-pc");
            // With no Apply.ini the SSD game built-in must be absent, while builtin:sound still
            // appears.
            var noIni=new Settings();Inventory.Merge(noIni,dir,path=>path==Inventory.ApplyExePath,ssdFolder);
            check(find(settings,"builtin:ssd-games")!=null&&find(settings,"builtin:server-games")==null&&find(noIni,"builtin:ssd-games")==null&&find(noIni,"builtin:sound")!=null,"game-folder built-ins need apply.exe, Apply.ini and their folder");
            check(find(settings,"builtin:this-pc").Enabled&&!find(settings,"builtin:recycle-bin").Enabled,"new This PC / Recycle Bin entries take their current shell visibility");
            var a=find(settings,"library:Sub/A.lnk");
            // The Id uses "/" as its separator, but SourceRelative uses the platform separator
            // from Path.Combine.
            check(a!=null&&a.Name=="A"&&a.FileName=="A.lnk"&&a.SourceRelative==Path.Combine("Sub","A.lnk")&&a.Kind=="보관 아이콘"&&a.Enabled&&settings.Icons.Count(x=>x.Id.StartsWith("library:"))==1,"supported library files become library:Sub/A.lnk entries");
            // Exactly the first three entries have Kind Windows, and none after them does.
            check(settings.Icons.TakeWhile(x=>x.Kind=="Windows").Count()==3&&settings.Icons.Skip(3).All(x=>x.Kind!="Windows"),"Windows icons sort first");
            var saved=new Settings{Icons=new List<ManagedIcon>{new ManagedIcon{Id="builtin:sound",Name="사운드 설정",Kind="Windows",Enabled=false},new ManagedIcon{Id="builtin:recycle-bin",Name="휴지통",Kind="Windows 시스템",Enabled=false},new ManagedIcon{Id="library:Gone.lnk",Name="Gone"}}};
            // The visibility predicate answers true for everything, yet the saved recycle-bin
            // choice must stay off; the final true is the preserveMissing argument named in the
            // checks.
            Inventory.Merge(saved,dir,applyFiles,ssdFolder,id=>true,true);
            check(!find(saved,"builtin:sound").Enabled&&!find(saved,"builtin:recycle-bin").Enabled,"a saved on/off choice survives the merge");
            check(find(saved,"library:Gone.lnk")!=null,"preserveMissing keeps a vanished library entry");
            // This merge passes no visibility predicate and leaves preserveMissing at its default.
            Inventory.Merge(saved,dir,applyFiles,ssdFolder);
            check(find(saved,"library:Gone.lnk")==null&&find(saved,"library:Sub/A.lnk")!=null,"a vanished library entry goes without preserveMissing");
            return passed;
        }
    }
}
