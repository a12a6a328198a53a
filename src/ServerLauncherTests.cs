/*
 * Drives a server save through a real launcher process and then through the settings window. The
 * first half saves a changed draft with ServerSettings and compares the shared settings file byte
 * for byte. The second half opens SettingsForm, puts a ServerSettings built on a payload callback
 * into its private server field by reflection, and clicks its buttons by caption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace TorvaRix.IconArrange
{
    /// <summary>
    /// Server save through a real launcher process. The test command puts the built stand-in at DIR\ETC\ETCLauncher.exe.
    /// </summary>
    internal static class ServerLauncherTests
    {
        internal static List<string> Run(string root)
        {
            var passed=new List<string>();Action<bool,string> check=(ok,name)=>{if(!ok)throw new Exception("FAIL launcher save: "+name);passed.Add("PASS "+name);};
            string dir=Store.SelectDirectory(Path.Combine(root,"ETC","IconArrange"),null,false,false);
            check(ServerSettings.Available(dir),"launcher found two folders above the managed settings");
            // Changing the draft makes at least one file differ from disk, so the launcher answers
            // saved rather than nochange.
            var draft=Store.Load(dir);draft.WaitSeconds=42;draft.Icons.First().Enabled=false;
            using(var server=new ServerSettings())
            {
                var reply=server.SaveAsync(dir,ServerSettings.Draft(draft,dir)).GetAwaiter().GetResult();
                // PendingRequestId must be null once a final saved reply has arrived.
                check(reply.Saved&&reply.Status=="saved"&&reply.Details.Contains(Environment.MachineName)&&reply.Details.Contains("127.0.0.1")&&server.PendingRequestId==null,"launcher save replies saved with the server's details");
                check(File.ReadAllBytes(Store.ConfigPath(dir)).SequenceEqual(Store.Bytes(draft)),"shared settings file holds the saved draft");
            }
            // The window as --settings opens it, over a per-user legacy file that Load reads first; its server session is the fake editor
            // of ServerSaveTests: "partial" to the apply, "saved" to the status query.
            string legacy=Store.LocalConfigPath(dir);Directory.CreateDirectory(Path.GetDirectoryName(legacy));File.WriteAllText(legacy,"{}");
            try{using(var form=new SettingsForm(dir))
            {
                var json=new JavaScriptSerializer();form.Show();
                // The fake answers partial to apply and saved to any other action, and it echoes
                // the requestId.
                typeof(SettingsForm).GetField("server",BindingFlags.NonPublic|BindingFlags.Instance).SetValue(form,new ServerSettings(payload=>{var request=json.Deserialize<Dictionary<string,object>>(payload);
                    return Task.FromResult(json.Serialize(new{status=(string)request["action"]=="apply"?"partial":"saved",requestId=request["requestId"],servers=new[]{new{success=true}}}));}));
                // The walk is recursive because the buttons sit inside the bottom panel, not
                // directly on the form.
                Func<Control,IEnumerable<Control>> all=null;all=c=>c.Controls.Cast<Control>().SelectMany(x=>new[]{x}.Concat(all(x)));
                // The status label is the form's only direct Label child.
                Action<string> click=text=>all(form).OfType<Button>().Single(b=>b.Text==text).PerformClick();var status=form.Controls.OfType<Label>().Single();
                click("저장");check(status.Text.Contains(Store.ConfigPath(dir))&&File.ReadAllText(legacy)=="{}","저장 names the shared file it wrote, not the legacy file it reads");
                // The first server save gets partial; the checkbox edit then changes the draft.
                // The second save throws, so the form keeps the sent bytes of the first save, and
                // the final query's saved reply cannot confirm the edited window.
                click("서버 저장");all(form).OfType<DataGridView>().First().Rows[0].Cells[0].Value=false;click("서버 저장");click("결과 조회");
                check(status.Text.StartsWith("saved")&&status.Text.Contains("확인되지 않았습니다"),"a save refused while one is pending does not make the changed window count as saved");
            }}finally{Directory.Delete(Path.GetDirectoryName(legacy),true);}
            return passed;
        }
    }
}
