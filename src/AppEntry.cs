/*
 * Starts the program. With a two-argument preview switch, it renders the licence or main window
 * off-screen into the given image file and exits. Otherwise, a named per-user mutex allows only
 * one main window, and any exception escaping the message loop is shown in a message box.
 */
using System;using System.Drawing;using System.IO;using System.Threading;using System.Windows.Forms;
static class AppEntry{
 internal static bool Preview;
 [STAThread] static int Main(string[] args){
  // Preview is true for any switch that begins with --preview, so MainForm skips the server check
  // when either image is rendered.
  Preview=args.Length==2&&args[0].StartsWith("--preview");
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  if(args.Length==2&&args[0]=="--preview-license"){using(LicenseForm f=new LicenseForm()){f.ShowInTaskbar=false;f.StartPosition=FormStartPosition.Manual;f.Location=new Point(-32000,-32000);f.Show();Application.DoEvents();using(Bitmap capture=new Bitmap(f.Width,f.Height)){f.DrawToBitmap(capture,new Rectangle(0,0,capture.Width,capture.Height));capture.Save(args[1]);}}return 0;}
  if(args.Length==2&&args[0]=="--preview"){using(MainForm form=new MainForm()){form.ShowInTaskbar=false;form.StartPosition=FormStartPosition.Manual;form.Location=new Point(-32000,-32000);form.Show();Application.DoEvents();using(Bitmap capture=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(capture,new Rectangle(0,0,capture.Width,capture.Height));capture.Save(args[1]);}}return 0;}
  bool created;using(Mutex mutex=new Mutex(true,"Local\\LocalTranscriberV1"+Common.UserId(),out created)){if(!created){MessageBox.Show("Транскрибатор уже открыт.");return 1;}try{Application.Run(new MainForm());return 0;}catch(Exception ex){MessageBox.Show(ex.Message,"Ошибка запуска");return 1;}}
 }
}
