/*
 * Exercises DesktopFiles.Apply against a scratch tree under root that holds user and common
 * desktop folders, a backup with User and Common subfolders, and the icon library. The scenarios
 * run in order and share state: files that one Apply call moves are where the next scenario
 * starts, and the shell list keeps growing across calls. The checks cover four cases: a file-name
 * clash that must stop before any file moves, turning shortcuts off into the backup, turning them
 * on from the backup or the library, and the two shell built-ins that only switch visibility.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace TorvaRix.IconArrange
{
    internal static class DesktopFilesTests
    {
        internal static List<string> Run(string root)
        {
            var passed=new List<string>();Action<bool,string> check=(ok,name)=>{if(!ok)throw new Exception("FAIL desktop files: "+name);passed.Add("PASS "+name);};
            // Apply later receives these user and common paths in place of the real desktops,
            // while the backup and library locations come from Store for the selected directory.
            string dir=Store.SelectDirectory(Path.Combine(root,"desktop-files"),null,true,false),user=Path.Combine(root,"desktop-files","Desktop"),common=Path.Combine(root,"desktop-files","Public"),backup=Store.Backup(dir),library=Store.Library(dir);
            // The backup subfolders are created up front because later steps write into them
            // directly and enumerate the whole backup tree.
            foreach(var folder in new[]{user,common,Path.Combine(backup,"User"),Path.Combine(backup,"Common"),library})Directory.CreateDirectory(folder);
            Func<string,string,string> file=(folder,name)=>Path.Combine(folder,name);Func<string,string> text=path=>File.Exists(path)?File.ReadAllText(path):null;
            // For example, icon("Off",false) gives Id library:Off.lnk, FileName Off.lnk and
            // SourceRelative Off.lnk, so the name doubles as the desktop file name.
            Func<string,bool,ManagedIcon> icon=(name,enabled)=>new ManagedIcon{Id="library:"+name+".lnk",Name=name,FileName=name+".lnk",SourceRelative=name+".lnk",Enabled=enabled};
            // The visibility callback records "id=visible" strings in call order, which the
            // built-in check at the end compares exactly.
            var shell=new List<string>();Func<Settings,SyncResult> apply=s=>DesktopFiles.Apply(s,dir,user,common,backup,false,null,(id,visible)=>shell.Add(id+"="+visible));

            // Off.lnk sits on the desktop and its icon is disabled, so any move Apply made before
            // noticing the clash would show as a missing desktop file.
            File.WriteAllText(file(user,"Off.lnk"),"off");
            // Same.lnk and same.LNK differ only in case, and the check expects them to count as
            // one file name.
            var clash=new Settings{Icons=new List<ManagedIcon>{icon("Off",false),new ManagedIcon{Id="library:a/Same.lnk",FileName="Same.lnk"},new ManagedIcon{Id="library:b/Same.lnk",FileName="same.LNK"}}};
            // Only an IOException counts here; any other exception escapes Run and stops the whole
            // test run.
            bool threw=false;try{apply(clash);}catch(IOException){threw=true;}
            // The backup tree must hold no file at all, which shows that the clash was detected
            // before anything was moved.
            check(threw&&File.Exists(file(user,"Off.lnk"))&&!Directory.EnumerateFiles(backup,"*",SearchOption.AllDirectories).Any(),"two enabled icons with one file name throw before any file moves");

            // Off: no backup yet. Changed: a different backup is there. Copy: an identical one is.
            File.WriteAllText(file(user,"Changed.lnk"),"new");File.WriteAllText(file(Path.Combine(backup,"User"),"Changed.lnk"),"old");
            File.WriteAllText(file(user,"Copy.lnk"),"same");File.WriteAllText(file(Path.Combine(backup,"User"),"Copy.lnk"),"same");
            // All three icons are disabled, so each of their desktop files has to leave the
            // desktop.
            var off=apply(new Settings{Icons=new List<ManagedIcon>{icon("Off",false),icon("Changed",false),icon("Copy",false)}});
            // BackedUp is 3, so the identical Copy.lnk counts as backed up even though no new file
            // is written for it.
            check(off.BackedUp==3&&!Directory.EnumerateFiles(user).Any()&&text(file(Path.Combine(backup,"User"),"Off.lnk"))=="off","an unselected shortcut goes to Backup/User");
            // The old backup keeps the name Changed.lnk; the pattern only fixes the shape of the
            // second name, 8 and then 9 single characters between dashes, and that file must hold
            // the desktop's content.
            check(text(file(Path.Combine(backup,"User"),"Changed.lnk"))=="old"&&Directory.GetFiles(Path.Combine(backup,"User"),"Changed-????????-?????????.lnk").Select(File.ReadAllText).SingleOrDefault()=="new","a different file already in the backup keeps the new one under a timestamped name");
            // A single Copy* file means no extra dated copy was made for the identical file.
            check(Directory.GetFiles(Path.Combine(backup,"User"),"Copy*").Length==1,"an identical file already in the backup is just removed from the desktop");

            // Both: in the user and the common backup. Common: only in the common backup. Library: only in the icon library.
            File.WriteAllText(file(Path.Combine(backup,"User"),"Both.lnk"),"user");File.WriteAllText(file(Path.Combine(backup,"Common"),"Both.lnk"),"common");
            File.WriteAllText(file(Path.Combine(backup,"Common"),"Common.lnk"),"common");File.WriteAllText(file(library,"Library.lnk"),"library");
            // Nowhere.lnk exists in neither backup nor the library, so it is the missing case.
            var on=apply(new Settings{Icons=new List<ManagedIcon>{icon("Both",true),icon("Common",true),icon("Library",true),icon("Nowhere",true)}});
            // Both.lnk is restored from Backup/User; its common backup copy stays where it is and
            // nothing is written to the common desktop.
            check(text(file(user,"Both.lnk"))=="user"&&File.Exists(file(Path.Combine(backup,"Common"),"Both.lnk"))&&!File.Exists(file(common,"Both.lnk")),"a selected shortcut comes back from the user backup before the common one");
            // Common.lnk returns to the common desktop, and Library.lnk is copied rather than
            // moved because the library still holds it; Restored 3 counts Both, Common and
            // Library.
            check(File.Exists(file(common,"Common.lnk"))&&text(file(user,"Library.lnk"))=="library"&&File.Exists(file(library,"Library.lnk"))&&on.Restored==3,"else from the common backup, else copied from the icon library");
            // The message text is compared exactly, so rewording it in DesktopFiles breaks this
            // check.
            check(on.Missing==1&&on.Messages.SequenceEqual(new[]{"원본 없음: Nowhere"})&&!File.Exists(file(user,"Nowhere.lnk")),"a selected shortcut found nowhere counts as missing with its message");

            var native=apply(new Settings{Icons=new List<ManagedIcon>{new ManagedIcon{Id="builtin:this-pc",Name="내 PC",FileName="내 PC.lnk",Enabled=false},new ManagedIcon{Id="builtin:recycle-bin",Name="휴지통",FileName="휴지통.lnk",Enabled=true}}});
            // The shell list holds exactly these two entries, so none of the earlier Apply calls
            // invoked the callback for library icons; the built-ins count as existing and no
            // 휴지통.lnk file is created, even though the icon has a FileName.
            check(native.Existing==2&&native.Restored==0&&shell.SequenceEqual(new[]{"builtin:this-pc=False","builtin:recycle-bin=True"})&&!File.Exists(file(user,"휴지통.lnk")),"This PC / Recycle Bin only set their visibility and count as existing");
            return passed;
        }
    }
}
