using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            var draft=Store.Load(dir);draft.WaitSeconds=42;draft.Icons.First().Enabled=false;
            using(var server=new ServerSettings())
            {
                var reply=server.SaveAsync(dir,ServerSettings.Draft(draft,dir)).GetAwaiter().GetResult();
                check(reply.Saved&&reply.Status=="saved"&&reply.Details.Contains(Environment.MachineName)&&reply.Details.Contains("127.0.0.1")&&server.PendingRequestId==null,"launcher save replies saved with the server's details");
                check(File.ReadAllBytes(Store.ConfigPath(dir)).SequenceEqual(Store.Bytes(draft)),"shared settings file holds the saved draft");
            }
            return passed;
        }
    }
}
