/*
 * Runs one transcription under a per-user job mutex and wraps it in licence calls. It settles
 * earlier pending state, reserves a new job id, records it as pending, runs the recognizer, and
 * then confirms or releases the reservation.
 */
using System;using System.IO;using System.Threading;
static class Business{
 internal static int Execute(string media,string lang){return Execute(media,lang,MainForm.RunPython);}
 internal static int Execute(string media,string lang,Func<string,string,int> runner){
  if(!File.Exists(media))throw new FileNotFoundException("Файл записи не найден.",media);
  using(Mutex m=new Mutex(false,"Local\\LocalTranscriberV1.job."+Common.UserId())){bool lockTaken=false;bool waitingServer=false;string jobId=null;
   // An abandoned mutex left by a crashed run still counts as acquired.
   try{try{lockTaken=m.WaitOne(0);}catch(AbandonedMutexException){lockTaken=true;}
    // Pending is written with false before Start and with true once reserved, so a run cut short
    // after reservation still has its job recorded.
    if(!lockTaken)throw new Exception("Другая запись уже обрабатывается.");LicenseClient.Status();LicenseClient.SyncPending();jobId=Guid.NewGuid().ToString("N");LicenseClient.Pending(jobId,false);var start=LicenseClient.Start(jobId);if(Convert.ToString(start["state"])!="reserved")throw new Exception("Задание уже закрыто. Повторите запуск.");LicenseClient.LastWasTrial=Convert.ToString(start["kind"])=="trial";LicenseClient.Pending(jobId,true);waitingServer=true;
    int code=runner(media,lang);string baseName=Path.Combine(Path.GetDirectoryName(media),Path.GetFileNameWithoutExtension(media));if(code!=0||!File.Exists(baseName+".txt")||new FileInfo(baseName+".txt").Length<=1||!File.Exists(baseName+".srt")||!File.Exists(baseName+".таймкоды.txt"))throw new Exception("Не удалось получить расшифровку. Подробности показаны ниже.");
    // A failed confirmation still returns 0, because the result files exist.
    waitingServer=false;try{LicenseClient.Finish(jobId,true);LicenseClient.ClearPending();LicenseClient.PendingNotice="";}catch(Exception){LicenseClient.PendingNotice="Результат сохранён. Подтверждение попытки отправится при следующем запуске с интернетом.";}return 0;}
   catch{if(waitingServer){LicenseClient.Pending(jobId,false);try{LicenseClient.Finish(jobId,false);LicenseClient.ClearPending();}catch(Exception){LicenseClient.PendingNotice="Возврат попытки будет подтверждён сервером при следующем запуске.";}}throw;}
   finally{if(lockTaken)m.ReleaseMutex();}}
 }
}
