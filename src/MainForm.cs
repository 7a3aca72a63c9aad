/*
 * Builds the fixed-size window where the user picks a recording and a language, then runs a job.
 * Transcribe checks for earlier results, locks the controls and runs Business.Execute on a worker
 * thread, which calls RunPython. RunPython starts the bundled Python and streams its output into
 * the log through Append. The busy flag blocks a second run and blocks closing the window while a
 * job is running.
 */
using System;using System.Diagnostics;using System.Drawing;using System.IO;using System.Linq;using System.Text;using System.Threading.Tasks;using System.Windows.Forms;
sealed class MainForm:Form{
 Button choose,start,activate,openFolder;ComboBox language;Label status,fileLabel,licenseStatus;TextBox log;string media;bool busy;
 internal MainForm(){
  Text="Локальный транскрибатор";ClientSize=new Size(760,560);StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",10);FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;
  Label title=new Label{Text="Из записи — в текст",Bounds=new Rectangle(28,22,690,42),Font=new Font("Segoe UI",23,FontStyle.Bold)};
  Label intro=new Label{Text="Аудио и видео обрабатываются на вашем компьютере. Для проверки лицензии нужен интернет.",Bounds=new Rectangle(30,72,700,28)};
  // The label and button are reread after the dialog closes, because activation may have changed
  // them.
  licenseStatus=new Label{Bounds=new Rectangle(30,108,530,26),ForeColor=Color.FromArgb(35,92,130)};activate=new Button{Text="Лицензия",Bounds=new Rectangle(590,102,135,35)};activate.Click+=delegate{using(LicenseForm f=new LicenseForm())f.ShowDialog(this);RefreshLicense();};
  choose=new Button{Text="Выбрать запись",Bounds=new Rectangle(30,156,180,40)};choose.Click+=delegate{using(OpenFileDialog d=new OpenFileDialog{Title="Выберите аудио или видео",Filter="Аудио и видео|*.m4a;*.mp3;*.wav;*.ogg;*.mp4;*.mov;*.avi;*.flac;*.webm;*.aac;*.mkv|Все файлы|*.*"}){if(d.ShowDialog(this)==DialogResult.OK){media=d.FileName;fileLabel.Text=media;}}};
  fileLabel=new Label{Text="Файл ещё не выбран",Bounds=new Rectangle(30,209,696,47),AutoEllipsis=true};
  language=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Bounds=new Rectangle(225,162,180,30)};language.Items.AddRange(new object[]{"Русский","Английский","Определить язык"});language.SelectedIndex=0;
  start=new Button{Text="Расшифровать",Bounds=new Rectangle(535,156,190,40),BackColor=Color.FromArgb(223,239,248)};start.Click+=async delegate{await Transcribe();};
  status=new Label{Text="Выберите запись и нажмите «Расшифровать».",Bounds=new Rectangle(30,271,696,28)};log=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Bounds=new Rectangle(30,308,696,171),BackColor=Color.White};
  openFolder=new Button{Text="Открыть папку с результатами",Bounds=new Rectangle(30,501,285,36),Enabled=false};openFolder.Click+=delegate{if(media!=null)Process.Start(new ProcessStartInfo("explorer.exe",Common.Quote(Path.GetDirectoryName(media))){UseShellExecute=true});};
  // Server status is fetched only after the window is shown, and never in preview mode, so
  // off-screen rendering needs no network.
  Label resultFormats=new Label{Text="Результат: TXT · таймкоды · SRT",Bounds=new Rectangle(393,510,334,25)};Controls.AddRange(new Control[]{title,intro,licenseStatus,activate,choose,fileLabel,language,start,status,log,openFolder,resultFormats});Shown+=async delegate{if(!AppEntry.Preview) await RefreshServer();};RefreshLicense();FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){MessageBox.Show("Дождитесь завершения расшифровки.");e.Cancel=true;}};
 }
 void RefreshLicense(){licenseStatus.Text=LicenseClient.Description;activate.Text=LicenseClient.Active?"Активирована":"Лицензия";}
 /// <summary>
 /// The IsDisposed checks cover a window that closes before Status returns. A failure puts its
 /// message in the licence label.
 /// </summary>
 async Task RefreshServer(){try{await Task.Run(()=>LicenseClient.Status());if(!IsDisposed)RefreshLicense();}catch(Exception e){if(!IsDisposed)licenseStatus.Text=e.Message;}}
 /// <summary>
 /// Process output arrives on background threads, so lines are re-posted to the UI thread. The null
 /// line that ends each stream is dropped.
 /// </summary>
 void Append(string line){if(line==null||IsDisposed)return;if(InvokeRequired){BeginInvoke(new Action<string>(Append),line);return;}log.AppendText(line+Environment.NewLine);}
 /// <summary>
 /// Results sit beside the recording, named without its extension: for example, C:\rec\talk.mp3
 /// gives talk.txt, talk.таймкоды.txt and talk.srt.
 /// </summary>
 async Task Transcribe(){if(busy)return;if(media==null||!File.Exists(media)){MessageBox.Show("Выберите существующий файл записи.");return;}string baseName=Path.Combine(Path.GetDirectoryName(media),Path.GetFileNameWithoutExtension(media));
  if((File.Exists(baseName+".txt")||File.Exists(baseName+".таймкоды.txt")||File.Exists(baseName+".srt"))&&MessageBox.Show("Рядом с записью уже есть файлы результата. Перезаписать их?","Сохранение результата",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
  // The third choice gives a null language, which RunPython turns into no --lang argument.
  busy=true;choose.Enabled=start.Enabled=activate.Enabled=language.Enabled=false;openFolder.Enabled=false;log.Clear();status.Text="Идёт распознавание. Это может занять несколько минут.";string lang=language.SelectedIndex==0?"ru":language.SelectedIndex==1?"en":null;
  // The results are checked again after Execute. A text file of at most one byte counts as a
  // failure. After a trial run, the licence dialog is offered.
  try{int code=await Task.Run(() => Business.Execute(media,lang));if(code!=0||!File.Exists(baseName+".txt")||new FileInfo(baseName+".txt").Length<=1||!File.Exists(baseName+".srt")||!File.Exists(baseName+".таймкоды.txt"))throw new Exception("Не удалось получить расшифровку. Подробности показаны ниже.");status.Text="Готово. Три файла сохранены рядом с записью.";openFolder.Enabled=true;RefreshLicense();if(LicenseClient.PendingNotice.Length>0)Append(LicenseClient.PendingNotice);if(LicenseClient.LastWasTrial){MessageBox.Show("Бесплатная расшифровка готова. Результаты сохранены рядом с записью. Для следующих записей активируйте лицензию.","Готово");using(LicenseForm f=new LicenseForm())f.ShowDialog(this);}}catch(Exception ex){status.Text="Расшифровка не выполнена. Проверьте сообщение ниже.";Append(ex.Message);MessageBox.Show(ex.Message,"Ошибка");}finally{busy=false;choose.Enabled=start.Enabled=activate.Enabled=language.Enabled=true;RefreshLicense();}
 }
 /// <summary>
 /// Returns the Python exit code. The command line holds only a loader that executes whatever
 /// arrives on stdin, so the embedded script is written after the process starts.
 /// </summary>
 internal static int RunPython(string media,string lang){
  string loader="import sys; exec(compile(sys.stdin.read(), '<transcribe>', 'exec'))";
  // Models are read from the models folder beside the executable with the hub set offline, and the
  // thread count is capped at four.
  ProcessStartInfo info=new ProcessStartInfo(Path.Combine(Common.Root,"runtime","python.exe"),"-c "+Common.Quote(loader)+" "+Common.Quote(media)+(lang==null?"":" --lang "+Common.Quote(lang)));info.UseShellExecute=false;info.CreateNoWindow=true;info.RedirectStandardInput=true;info.RedirectStandardOutput=true;info.RedirectStandardError=true;info.StandardOutputEncoding=Encoding.UTF8;info.StandardErrorEncoding=Encoding.UTF8;info.WorkingDirectory=Common.Root;info.EnvironmentVariables["HF_HOME"]=Path.Combine(Common.Root,"models");info.EnvironmentVariables["HF_HUB_OFFLINE"]="1";info.EnvironmentVariables["HF_HUB_DISABLE_TELEMETRY"]="1";info.EnvironmentVariables["PYTHONUTF8"]="1";info.EnvironmentVariables["OMP_NUM_THREADS"]="4";
  // The script's worker default is patched to at most four, and for automatic detection the
  // language keyword becomes None. If either text is absent, Replace leaves the script unchanged.
  // Disposing the writer closes stdin so the script can run. Output only reaches the first open
  // form, and only if it is a MainForm.
  using(Process process=new Process(){StartInfo=info}){MainForm form=Application.OpenForms.Count>0?Application.OpenForms[0] as MainForm:null;process.OutputDataReceived+=delegate(object sender,DataReceivedEventArgs e){if(form!=null)form.Append(e.Data);};process.ErrorDataReceived+=delegate(object sender,DataReceivedEventArgs e){if(form!=null)form.Append(e.Data);};process.Start();process.BeginOutputReadLine();process.BeginErrorReadLine();string pythonCode=Common.Resource("transcribe.py").Replace("default=max(1, (os.cpu_count() or 4) - 1)","default=min(4, max(1, (os.cpu_count() or 4) - 1))");if(lang==null)pythonCode=pythonCode.Replace("kwargs = dict(language=language,","kwargs = dict(language=None,");using(StreamWriter writer=new StreamWriter(process.StandardInput.BaseStream,new UTF8Encoding(false))){writer.Write(pythonCode);}process.WaitForExit();return process.ExitCode;}
 }
}
