/*
 * The jobs as the program runs them: both preview switches as a process, the main window's licence
 * line after Status, and a transcription that the licence stand-in refuses before the recognizer.
 */
using System;using System.Diagnostics;using System.Drawing;using System.IO;using System.Linq;using System.Windows.Forms;using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization=true)]
/// <summary>
/// Runs the built program under mono with each preview switch and checks that the PNG it writes
/// matches the size of the corresponding form. It also checks the main window's label and button
/// after a licence status call. It checks that Business.Execute rejects a missing recording, and
/// refuses an existing one with the licence message, without ever calling the transcriber it is
/// given. The assembly attribute above runs the tests one at a time, since they read and write
/// LicenseClient's static state.
/// </summary>
public class AppTests{
 [Theory] [InlineData("--preview")] [InlineData("--preview-license")]
 public void PreviewWritesTheWindowImage(string preview){
  string png=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")+".png");
  // Waiting for exit makes sure the PNG is fully written before it is opened, and a non-zero exit
  // code fails the test here.
  using(Process p=Process.Start(new ProcessStartInfo("mono",Common.Quote(typeof(MainForm).Assembly.Location)+" "+preview+" "+Common.Quote(png)){UseShellExecute=false})){p.WaitForExit();Assert.Equal(0,p.ExitCode);}
  // The expected size comes from building the same form in-process, so the check follows layout
  // changes instead of fixed numbers.
  using(Form form=preview=="--preview"?(Form)new MainForm():new LicenseForm())using(Image image=Image.FromFile(png))Assert.Equal(form.Size,image.Size);
 }
 [Fact] public void MainWindowShowsTheServersLicenceState(){
  LicenseClient.Status();
  using(MainForm form=new MainForm()){Assert.Contains(form.Controls.OfType<Label>(),l=>l.Text=="Для следующей записи нужна лицензия");Assert.Contains(form.Controls.OfType<Button>(),b=>b.Text=="Лицензия");}
  // The price is compared in ru-RU formatting, so 2990 with N0 uses that culture's group
  // separator, followed by the rouble sign.
  Assert.False(LicenseClient.Active);Assert.Equal((2990).ToString("N0",System.Globalization.CultureInfo.GetCultureInfo("ru-RU"))+" ₽",LicenseClient.PriceLabel);
 }
 [Fact] public void ExecuteFailsOnAMissingRecordingFirst(){
  // The flag proves that the file check comes before the transcriber callback is ever invoked.
  bool ran=false;Assert.Throws<FileNotFoundException>(()=>Business.Execute(Path.Combine(Path.GetTempPath(),"missing.mp3"),"ru",(m,l)=>{ran=true;return 0;}));Assert.False(ran);
 }
 [Fact] public void ExecuteStopsAtTheServersRefusal(){
  string media=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")+".mp3");File.WriteAllText(media,"x");bool ran=false;
  Exception e=Assert.Throws<InvalidOperationException>(()=>Business.Execute(media,"ru",(m,l)=>{ran=true;return 0;}));
  Assert.Equal("Лицензия не активна, пробных расшифровок не осталось.",e.Message);Assert.False(ran);Assert.False(LicenseClient.LastWasTrial);
 }
}
