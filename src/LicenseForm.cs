/*
 * A fixed-size dialog that shows the licence price and description and this computer's code, and
 * lets the user pay, check payment status or restore a licence with a recovery code. Every action
 * runs its LicenseClient call on a worker thread through Act or Refresh. Both share the loading
 * flag, so only one call is in flight at a time. UpdateState then rebuilds the texts and button
 * states from LicenseClient. Once the form is shown, and unless AppEntry.Preview is set, it
 * refreshes once and then polls every 15 seconds until it is closed.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
internal sealed class LicenseForm:Form{
    Label detail,licenseTitle;
    TextBox email,recovery;
    Button pay,check,restore;
    Timer timer;
    /// <summary>
    /// True while a call is running. Act and Refresh return at once when it is set, so a timer tick
    /// that arrives during a payment request is dropped, not queued.
    /// </summary>
    bool loading;
    internal LicenseForm(){
        Text="Лицензия транскрибатора";ClientSize=new System.Drawing.Size(620,490);StartPosition=FormStartPosition.CenterParent;
        Font=new System.Drawing.Font("Segoe UI",10F);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
        licenseTitle=new Label{Text="Бессрочная лицензия · "+LicenseClient.PriceLabel,Bounds=new System.Drawing.Rectangle(24,20,580,38),Font=new System.Drawing.Font("Segoe UI",17F,System.Drawing.FontStyle.Bold)};
        detail=new Label{Text=LicenseClient.Description,Bounds=new System.Drawing.Rectangle(24,70,572,58)};
        var benefit=new Label{Text="Один компьютер · без подписки и повторных списаний.\nПосле подтверждения банка лицензия включится автоматически.",Bounds=new System.Drawing.Rectangle(24,132,572,54)};
        var id=new TextBox{Text=Common.MachineId(),ReadOnly=true,Bounds=new System.Drawing.Rectangle(24,215,420,28)};
        var idLabel=new Label{Text="Код компьютера для владельца:",Bounds=new System.Drawing.Rectangle(24,190,570,25)};
        var copy=new Button{Text="Копировать",Bounds=new System.Drawing.Rectangle(454,213,142,32)};
        copy.Click+=(_,__)=>Clipboard.SetText(id.Text);
        var emailLabel=new Label{Text="Email для чека:",Bounds=new System.Drawing.Rectangle(24,259,570,25)};
        email=new TextBox{Bounds=new System.Drawing.Rectangle(24,288,330,28)};
        pay=new Button{Text="Оплатить "+LicenseClient.PriceLabel,Bounds=new System.Drawing.Rectangle(368,284,228,36)};
        check=new Button{Text="Проверить оплату / лицензию",Bounds=new System.Drawing.Rectangle(24,333,330,36)};
        // The email is read on the UI thread before Task.Run, because controls are not touched
        // from the worker. The URL that comes back is opened through the shell.
        pay.Click+=async(_,__)=>{var contact=email.Text.Trim();await Act(async()=>{var url=await Task.Run(()=>LicenseClient.Payment(contact));Process.Start(new ProcessStartInfo(url){UseShellExecute=true});});};
        check.Click+=async(_,__)=>await Refresh(true);
        var restoreLabel=new Label{Text="Код восстановления от владельца (при переустановке Windows):",Bounds=new System.Drawing.Rectangle(24,386,572,25)};
        recovery=new TextBox{Bounds=new System.Drawing.Rectangle(24,421,380,28)};
        restore=new Button{Text="Восстановить",Bounds=new System.Drawing.Rectangle(416,417,180,36)};restore.Click+=async(_,__)=>{var code=recovery.Text.Trim();await Act(async()=>{await Task.Run(()=>LicenseClient.Recover(code));});};
        Controls.AddRange(new Control[]{licenseTitle,detail,benefit,idLabel,id,copy,emailLabel,email,pay,check,restoreLabel,recovery,restore});
        // The timer starts only after the first refresh completes, and only if the form was not
        // disposed in the meantime.
        timer=new Timer{Interval=15000};timer.Tick+=async(_,__)=>await Refresh(false);Shown+=async(_,__)=>{if(!AppEntry.Preview){await Refresh(false);if(!IsDisposed)timer.Start();}};FormClosed+=(_,__)=>{timer.Stop();timer.Dispose();};UpdateState(); }
    void UpdateState(){licenseTitle.Text="Бессрочная лицензия · "+LicenseClient.PriceLabel;
        pay.Text="Оплатить "+LicenseClient.PriceLabel;
        // Resetting detail here keeps the note below from being appended twice on repeated calls.
        detail.Text=LicenseClient.Description;
        // Pay stays disabled until a status response exists, so it is off before the first
        // refresh.
        pay.Enabled=!loading&&!LicenseClient.Active&&LicenseClient.Last!=null&&Convert.ToBoolean(LicenseClient.Last["payments_enabled"]);
        if(LicenseClient.Last!=null&&!Convert.ToBoolean(LicenseClient.Last["payments_enabled"])&&!LicenseClient.Active)
            detail.Text+="\nВладелец ещё не включил приём платежей.";
        check.Enabled=restore.Enabled=!loading;}
    async Task Act(Func<Task> operation){if(loading)return;loading=true;UpdateState();try{await operation();}catch(Exception e){if(!IsDisposed)MessageBox.Show(this,e.Message,"Лицензия");}finally{loading=false;if(!IsDisposed) UpdateState();}}
    /// <summary>
    /// UpdateState runs only once Last is non-null. While it is still null, the error written to
    /// detail stays visible. After that, the description replaces the error.
    /// </summary>
    async Task Refresh(bool showError){if(loading)return;loading=true;UpdateState();try{await Task.Run(()=>{LicenseClient.Status();LicenseClient.CheckPayment();});}catch(Exception e){if(!IsDisposed){detail.Text=e.Message;if(showError)MessageBox.Show(this,e.Message,"Проверка лицензии");}}finally{loading=false;if(!IsDisposed){check.Enabled=restore.Enabled=true;pay.Enabled=!LicenseClient.Active&&LicenseClient.Last!=null&&Convert.ToBoolean(LicenseClient.Last["payments_enabled"]);if(LicenseClient.Last!=null)UpdateState();}}}
}
