/*
 * Shared helpers: file paths beside the executable and in the user's state folder, argument
 * quoting, the current Windows user's SID, this computer's code, the embedded sales settings, and
 * reading embedded text resources stored under the Transcriber prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
static class Common {
 internal static string Root=>Path.GetDirectoryName(Application.ExecutablePath);
 internal static string ActiveFile=>Path.Combine(Root,"license.dpapi");internal static string PendingFile=>Path.Combine(Root,"pending-job.json");
 internal static string StateDir=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LocalTranscriber");
 internal static string Quote(string value)=>"\""+value.Replace("\"","\\\"")+"\"";
 /// <summary>
 /// The SID makes the mutex names per user, so separate Windows accounts on one machine do not
 /// block each other.
 /// </summary>
 internal static string UserId(){try{using(System.Security.Principal.WindowsIdentity id=System.Security.Principal.WindowsIdentity.GetCurrent())return id.User.Value;}catch(NotImplementedException){return Environment.UserName;}}
 /// <summary>
 /// Windows' MachineGuid, the same for every user of this computer; the machine name where the
 /// registry holds none.
 /// </summary>
 internal static string MachineId(){string guid=Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography","MachineGuid",null) as string;return string.IsNullOrEmpty(guid)?Environment.MachineName:guid;}
 internal static Dictionary<string,string> Sales()=>new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(Resource("sales.json"));
 internal static string Resource(string name){using(Stream stream=typeof(Common).Assembly.GetManifestResourceStream("Transcriber."+name)){using(StreamReader r=new StreamReader(stream))return r.ReadToEnd();}}
}
