/*
 * Runs Store.Load against hand-written JSON config texts. Accepted texts must load into the
 * expected in-memory values, and malformed ones must fail with one of four exception types. For
 * each case, the text is written to the single config file, the file is made read-only, and a
 * shared-read stream is held open during the load. The file's bytes must come out unchanged, and
 * no other file may appear in the directory. SHA-256 hashes of the bytes before and after each
 * load are written to a text file under root, and the PASS lines are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
namespace TorvaRix.IconArrange {
 static class ConfigCompatibilityTests {
  internal static List<string> Run(string root) {
   var passed=new List<string>(); var hashes=new List<string>(); var dir=Store.SelectDirectory(Path.Combine(root,"icon-compat"),null,true,false); Directory.CreateDirectory(dir); var path=Store.LocalConfigPath(dir);
   // Throws on the first false condition, so one failure stops all later cases.
   Action<bool,string> check=(ok,name)=>{if(!ok)throw new Exception("FAIL config compatibility: "+name);passed.Add("PASS "+name);};
   // Read-only is cleared before writing so the write succeeds even if an earlier case was
   // interrupted. A UTF-8 encoding without a byte-order mark makes the file hold exactly the given
   // text.
   Action<string,string,Action<Settings>,bool> attempt=(name,text,verify,reject)=>{File.SetAttributes(path,FileAttributes.Normal);File.WriteAllText(path,text,new UTF8Encoding(false));var before=File.ReadAllBytes(path);File.SetAttributes(path,FileAttributes.ReadOnly);
    // The FileShare.Read stream lets Load read but blocks any writer. A load error is caught here
    // and judged below instead of ending the run.
    Exception error=null;Settings loaded=null;using(var locked=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){try{loaded=Store.Load(dir);}catch(Exception ex){error=ex;}check(before.SequenceEqual(File.ReadAllBytes(path)),name+" original bytes unchanged under read-only lock");using(var sha=SHA256.Create())hashes.Add(name+" | before="+BitConverter.ToString(sha.ComputeHash(before)).Replace("-","")+" | after="+BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-",""));}
    // If Load succeeded, error stays null and matches none of the types, so the check fails.
    if(reject)check(error is SerializationException||error is InvalidDataException||error is FormatException||error is ArgumentException,name+" rejected explicitly without silent defaults");
    else{ if(error!=null)throw new Exception(name,error); verify(loaded);}
    // Exactly one file means Load left no backup, temp or saved copy beside the config.
    check(Directory.GetFiles(dir).Length==1,name+" no auto-save/backup"); File.SetAttributes(path,FileAttributes.Normal);};
   // Creates the file so the first SetAttributes call inside attempt has a file to act on.
   File.WriteAllText(path,"{}");
   // For example, "{}" must give Version 1, waiting on, 60 seconds and no layouts.
   attempt("minimal old","{}",s=>{check(s.Version==1&&s.WaitForLateIcons&&s.WaitSeconds==60&&s.Layouts.Count==0,"missing fields receive declared defaults");},false);
   attempt("nested old","{\"Icons\":[{\"Id\":\"custom:old\"}],\"Layouts\":[{}]}",s=>{var i=s.Icons.Single(x=>x.Id=="custom:old");check(i.Enabled&&i.Kind=="Library"&&i.Name==""&&i.SourceRelative==""&&s.Layouts[0].Positions.Count==0&&s.Layouts[0].GridX==0,"nested omitted defaults incl legacy grid retained");},false);
   attempt("explicit values","{\"Version\":1,\"WaitForLateIcons\":false,\"WaitSeconds\":0,\"Icons\":[{\"Id\":\"builtin:this-pc\",\"Enabled\":false,\"Kind\":\"\",\"Name\":\"\"},{\"Id\":\"library:missing.url\",\"Enabled\":false}],\"Layouts\":[{\"DisplayKey\":\"\",\"SavedUtc\":\"\",\"Positions\":[{\"Name\":\"\",\"X\":0,\"Y\":0}]}]}",s=>{check(!s.WaitForLateIcons&&s.WaitSeconds==0&&!s.Icons.Single(x=>x.Id=="builtin:this-pc").Enabled&&s.Icons.Single(x=>x.Id=="builtin:this-pc").Kind==""&&!s.Icons.Single(x=>x.Id=="library:missing.url").Enabled&&s.Layouts[0].Positions[0].Name==""&&s.Layouts[0].GridX==0,"explicit false zero empty and missing-library draft preserved");},false);
   attempt("null collections","{\"Icons\":null,\"Layouts\":null}",s=>check(s.Icons!=null&&s.Layouts.Count==0,"null root collections normalized in memory"),false);
   attempt("nested null collection","{\"Layouts\":[{\"Positions\":null}]}",s=>check(s.Layouts[0].Positions.Count==0,"nested null positions normalized in memory"),false);
   attempt("null optional strings","{\"Icons\":[{\"Id\":\"custom:null\",\"Kind\":null,\"Name\":null,\"SourceRelative\":null}],\"Layouts\":[{\"DisplayKey\":null,\"SavedUtc\":null,\"Positions\":[{\"Name\":null}]}]}",s=>check(s.Icons.Single(x=>x.Id=="custom:null").Kind=="Library"&&s.Layouts[0].DisplayKey==""&&s.Layouts[0].Positions[0].Name=="","null optional metadata receives declared defaults"),false);
   attempt("empty lists","{\"Icons\":[],\"Layouts\":[{\"Positions\":[]}]}",s=>check(s.Icons.Count==0&&s.Layouts.Count==1&&s.Layouts[0].Positions.Count==0,"explicit empty icon/position lists stay empty without new selections"),false);
   // Round-trips through Store.Bytes: unknown properties at root, icon, layout and position level
   // must all reach the serialized text.
   attempt("future fields","{\"FutureRoot\":{\"keep\":[false,0,\"\"]},\"Icons\":[{\"Id\":\"custom:future\",\"FutureIcon\":7}],\"Layouts\":[{\"FutureLayout\":\"keep\",\"Positions\":[{\"FuturePoint\":true}]}]}",s=>{string t=Encoding.UTF8.GetString(Store.Bytes(s));check(t.Contains("FutureRoot")&&t.Contains("FutureIcon")&&t.Contains("FutureLayout")&&t.Contains("FuturePoint"),"future properties survive serialized draft at every model level");},false);
   // Covers truncated JSON, non-object roots, Version 0, quoted numbers and booleans, an object
   // where a list belongs, and null list elements. verify is passed as null because reject cases
   // never call it.
   foreach(string bad in new[]{"{","null","[]","{\"Version\":0}","{\"WaitSeconds\":\"bad\"}","{\"WaitSeconds\":\"60\"}","{\"WaitForLateIcons\":\"false\"}","{\"Layouts\":{}}","{\"Icons\":[null]}","{\"Layouts\":[null]}","{\"Layouts\":[{\"Positions\":[null]}]}"})
    attempt("invalid "+bad,bad,null,true);
   // Reached only when every case passed, since any failed check throws first.
   File.WriteAllLines(Path.Combine(root,"IconArrange-config-read-hashes.txt"),hashes);
   return passed;}}
}
