/*
 * Shared helpers: file paths beside the executable, argument quoting, the current Windows user's
 * SID, and reading embedded text resources stored under the Transcriber prefix.
 */
using System.IO;
using System.Windows.Forms;
static class Common {
 internal static string Root=>Path.GetDirectoryName(Application.ExecutablePath);
 internal static string ActiveFile=>Path.Combine(Root,"license.dpapi");internal static string PendingFile=>Path.Combine(Root,"pending-job.json");
 internal static string Quote(string value)=>"\""+value.Replace("\"","\\\"")+"\"";
 /// <summary>
 /// The SID makes the mutex names per user, so separate Windows accounts on one machine do not
 /// block each other.
 /// </summary>
 internal static string UserId(){using(System.Security.Principal.WindowsIdentity id=System.Security.Principal.WindowsIdentity.GetCurrent())return id.User.Value;}
 internal static string Resource(string name){using(Stream stream=typeof(Common).Assembly.GetManifestResourceStream("Transcriber."+name)){using(StreamReader r=new StreamReader(stream))return r.ReadToEnd();}}
}
