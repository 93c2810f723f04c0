/*
 * Runs a guided repair as a one-second-timer state machine. After a start countdown, the form
 * stages or reuses a run folder through Package, launches Engine.ps1 in a hidden PowerShell
 * process and turns its tagged stdout lines into status text and log entries. The worker's exit
 * code picks the next state: 3010 starts a 60-second restart countdown, 20 and 21 pause, any other
 * non-zero code fails, and zero finishes. Pausing is cooperative: the form writes pause.request
 * into the run folder and the engine stops at a boundary. Auto-resume is armed just before
 * shutdown.exe is called and cleared on start, pause, failure and user close; preview mode swaps
 * the registration for a flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RenbeRix
{
    public sealed class RepairForm : Form
    {
        /// <summary>
        /// When set, the form shows sample content, never starts the timer or worker, and records
        /// auto-resume in previewResumeArmed instead of the registration.
        /// </summary>
        readonly bool preview;
        /// <summary>
        /// Adds -Inspect to the engine arguments, cuts the start countdown to one second, skips
        /// reading or setting the active package and leaves the registration untouched on clear.
        /// </summary>
        readonly bool inspect;
        /// <summary>
        /// Run folder path; null until BeginWork picks the active package or stages a new one.
        /// </summary>
        string run;
        Process worker;
        /// <summary>
        /// running: worker alive; finished: the button closes the form; paused: worker stopped and
        /// the button relaunches; rebooting: restart countdown ticking; restartPending: exit 3010
        /// seen and countdown not done; starting: BeginWork in progress; initialPaused: start
        /// countdown held.
        /// </summary>
        bool running, finished, paused, rebooting, restartPending, starting, initialPaused;
        /// <summary>
        /// restartCommitted is set by ArmAutoResume and cleared by ClearAutoResume; OnClosing uses
        /// it to keep the registration during the Windows shutdown that the countdown asked for.
        /// </summary>
        bool restartCommitted, previewResumeArmed;
        /// <summary>
        /// Shared by the start countdown and the restart countdown; WorkerFinished resets it to 60
        /// on exit 3010.
        /// </summary>
        int seconds = 10;
        /// <summary>
        /// Last stderr line or engine error message, used as the failure text when the worker exits
        /// non-zero.
        /// </summary>
        string lastError = "";
        Label status, detail, elapsed;
        TextBox log;
        ProgressBar progress;
        Button pauseButton, windowButton, logsButton;
        Timer timer;
        RestartNotice restartNotice;
        DateTime started;
        /// <summary>
        /// Window handles already brought forward during the current worker launch, so each window
        /// is shown once; LaunchWorker clears it.
        /// </summary>
        readonly HashSet<IntPtr> seenWindows = new HashSet<IntPtr>();
        /// <summary>
        /// Latest snapshot of the worker's process tree, refreshed by Tick and used by the window
        /// button.
        /// </summary>
        List<int> descendants = new List<int>();
        /// <summary>
        /// Tick is async void and can fire again while a scan is awaited; this flag keeps scans
        /// from overlapping.
        /// </summary>
        bool monitorBusy;

        /// <summary>
        /// resume is a run folder to continue, or null to pick one later; no work starts until the
        /// form is shown.
        /// </summary>
        public RepairForm(bool isPreview, bool isInspect, string resume)
        {
            preview = isPreview;
            inspect = isInspect;
            run = resume;
            Text = "ALRINIA E-İmza Onarım 5.0 · Deniz Örnekoğlu";
            ClientSize = new Size(620, 470);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(245, 247, 251);
            Font = new Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            var header = new Panel { Dock=DockStyle.Top, Height=118, BackColor=Color.FromArgb(19,41,67) };
            Controls.Add(header);
            header.Controls.Add(new Label { Text="ALRINIA E-İMZA ONARIM", Location=new Point(22,14), Size=new Size(550,20), ForeColor=Color.FromArgb(117,220,207), Font=new Font("Segoe UI",9F,FontStyle.Bold) });
            header.Controls.Add(new Label { Text="Deniz Örnekoğlu", Location=new Point(20,37), Size=new Size(560,37), ForeColor=Color.White, Font=new Font("Segoe UI",23F,FontStyle.Bold) });
            header.Controls.Add(new Label { Text="Örnek İlkokulu Müdür Yardımcısı", Location=new Point(23,83), Size=new Size(575,24), ForeColor=Color.FromArgb(220,230,243), Font=new Font("Segoe UI",10F) });
            status = new Label { Location=new Point(22,135), Size=new Size(576,44), Font=new Font("Segoe UI",12F,FontStyle.Bold), ForeColor=Color.FromArgb(22,50,77) };
            Controls.Add(status);
            detail = new Label { Location=new Point(23,180), Size=new Size(576,35), ForeColor=Color.FromArgb(82,97,114) };
            Controls.Add(detail);
            progress = new ProgressBar { Location=new Point(23,221), Size=new Size(574,7), Style=ProgressBarStyle.Marquee, MarqueeAnimationSpeed=28 };
            Controls.Add(progress);
            log = new TextBox { Location=new Point(23,244), Size=new Size(574,149), ReadOnly=true, BorderStyle=BorderStyle.None, BackColor=Color.White, Font=new Font("Segoe UI",9F), Multiline=true, WordWrap=true, ScrollBars=ScrollBars.Vertical };
            Controls.Add(log);
            elapsed = new Label { Location=new Point(23,444), Size=new Size(574,18), ForeColor=Color.FromArgb(105,117,132), Font=new Font("Segoe UI",8F) };
            Controls.Add(elapsed);
            pauseButton = ButtonAt("DURAKLAT",23,407,167);
            pauseButton.Click += PauseClicked;
            windowButton = ButtonAt("İşlem penceresi",204,407,182);
            windowButton.Enabled=false;
            // Reveals windows belonging to the last scanned process tree, not a fresh scan.
            windowButton.Click += delegate { Native.ShowWindows(descendants, true); };
            logsButton = ButtonAt("İşlem kayıtları",399,407,198);
            logsButton.Enabled=false;
            logsButton.Click += delegate { OpenLogs(); };
            // Start is deferred to Shown so any failure while clearing auto-resume is visible on a
            // painted form.
            Shown += delegate { OnShownStart(); };
            FormClosing += OnClosing;
            // One timer drives the elapsed label, both countdowns and the worker window monitor.
            timer = new Timer { Interval=1000 };
            timer.Tick += Tick;
            status.Text="Hazırlanıyor";
            detail.Text="Şifreler, yer imleri ve uzantılar korunur.";
        }
        /// <summary>
        /// Creates a flat 30-pixel-high button, adds it to the form and returns it for wiring.
        /// </summary>
        Button ButtonAt(string text,int x,int y,int width){
            var button=new Button { Text=text, Location=new Point(x,y), Size=new Size(width,30), FlatStyle=FlatStyle.Flat, BackColor=Color.White, ForeColor=Color.FromArgb(24,55,81) };
            button.FlatAppearance.BorderColor=Color.FromArgb(207,217,227); Controls.Add(button); return button;
        }
        /// <summary>
        /// Worker output and exit callbacks arrive on pool threads; this posts them to the UI
        /// thread and drops them if the form is disposed or its handle cannot take the post.
        /// </summary>
        void UI(Action action){ if(IsDisposed) return; if(InvokeRequired){ try{ BeginInvoke(action); }catch(InvalidOperationException){} } else action(); }
        /// <summary>
        /// Prefixes a clock time and scrolls to the end; safe to call from any thread because it
        /// goes through UI.
        /// </summary>
        void Append(string text){ UI(delegate{ log.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+text+Environment.NewLine); log.SelectionStart=log.TextLength; log.ScrollToCaret(); }); }
        /// <summary>
        /// Clears any leftover auto-resume first so a later crash does not reopen the app; if that
        /// fails the run stops before the countdown starts.
        /// </summary>
        void OnShownStart(){
            if(preview){ PopulatePreview(); return; }
            try { ClearAutoResume(); } catch(Exception exception) { Fail("Eski otomatik açılma kaydı kaldırılamadı: "+exception.Message); return; }
            started=DateTime.Now;
            status.Text=inspect?"Ön inceleme hazırlanıyor":"Onarım 10 saniye içinde başlayacak"; detail.Text=inspect?"Program kaldırılmaz ve tarama verisi temizlenmez.":"Açık çalışmalarınızı kaydedin. Temizlik sonrası yeniden başlatılır.";
            Append("Yönlendirmeli mod: kaldırma sihirbazlarını siz tamamlayacaksınız; program sırayı ve sonucu takip edecek."); Append("Kurulum dosyaları hazır kullanılabilir, resmî bağlantıdan indirilebilir veya sizin indirdiğiniz dosyadan alınabilir."); Append("Java, AKİS ve Belgenet 32 bit; ACS Windows mimarisine uygun kurulur.");
            Append("İşlemler sırasında E-İmza Kaldırma ve Onarım uygulamasını kapatmayın.");
            // With one second, the first tick decrements to zero and calls BeginWork at once.
            if(inspect) seconds=1;
            timer.Start();
        }

        /// <summary>
        /// Fills the screen with fixed sample lines and disables the buttons; the timer is never
        /// started here, so nothing runs.
        /// </summary>
        public void PopulatePreview(){
            status.Text="AKİS akıllı kart bileşeni kuruluyor";
            detail.Text="İşlemler sırayla sürüyor. Seçim gerektiğinde kurulum penceresi açılır.";
            Append("ÖN İZLEME — bilgisayarda değişiklik yapılmaz.");
            Append("✓ Eski bileşenler ve kalıntılar temizlendi. [örnek]");
            Append("✓ Yeniden başlatma sonrası devam edildi. [örnek]");
            Append("✓ Java ve ACS okuyucu kurulumu doğrulandı. [örnek]");
            Append("● AKİS kurulumu arka planda sürüyor. [örnek]");
            pauseButton.Text="DURAKLAT"; pauseButton.Enabled=false; logsButton.Enabled=false;
            elapsed.Text="Görünüm örneği · Kurulumlar bu ekranda çalıştırılmaz";
        }

        /// <summary>
        /// Prepares the package on a pool thread, then either shows a held pause or launches the
        /// worker; the starting/running guard stops a second entry from the countdown or the
        /// button.
        /// </summary>
        async void BeginWork() {
            if(starting || running) return;
            starting=true; pauseButton.Enabled=false;
            try {
                status.Text="Paket hazırlanıyor ve doğrulanıyor"; detail.Text="Dosya hazırlama ve kurulum seçenekleri birazdan gösterilecek.";
                await Task.Run(delegate {
                    // Order matters: a normal run without a folder reuses the active package, a
                    // still-missing folder is staged fresh, an existing one is prepared, and only
                    // a normal run records it as active.
                    if(run==null && !inspect) run=Package.GetActive(); if(run==null) run=Package.Stage(delegate(string text){ Append(text); }); else run=Package.PrepareExisting(run,delegate(string text){ Append(text); }); if(!inspect) Package.SetActive(run); });
                logsButton.Enabled=true;
                string request=Path.Combine(run,"pause.request");
                // A pause.request left in the folder means a pause was asked for before, so the
                // form waits for BAŞLAT instead of launching.
                if(File.Exists(request)){ paused=true; finished=false; status.Text="Onarım duraklatılmış"; detail.Text="BAŞLAT ile kaldığı yerden sürdürebilirsiniz."; pauseButton.Text="BAŞLAT"; pauseButton.Enabled=true; progress.Style=ProgressBarStyle.Blocks; return; }
                LaunchWorker();
            } catch(Exception exception) { Fail(exception.Message); }
            finally { starting=false; }
        }
        void LaunchWorker() {
            // Resets every state flag for a fresh attempt; also used when BAŞLAT resumes after a
            // pause.
            lastError=""; paused=false; finished=false; running=true; rebooting=false; restartPending=false; initialPaused=false; CloseRestartNotice(); seenWindows.Clear();
            pauseButton.Text="DURAKLAT"; pauseButton.Enabled=true; progress.Style=ProgressBarStyle.Marquee; progress.MarqueeAnimationSpeed=28;
            string powerShell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),@"System32\WindowsPowerShell\v1.0\powershell.exe");
            // A 32-bit process on 64-bit Windows goes through Sysnative to reach the 64-bit
            // PowerShell instead of the redirected 32-bit one.
            if(Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess) powerShell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),@"Sysnative\WindowsPowerShell\v1.0\powershell.exe");
            // Passes the current user's SID so the engine knows which account started it.
            var arguments="-NoProfile -STA -NonInteractive -ExecutionPolicy Bypass -File "+Package.Quote(Path.Combine(run,"Engine.ps1"))+" -RunRoot "+Package.Quote(run)+" -OriginSid "+Package.Quote(WindowsIdentity.GetCurrent().User.Value)+(inspect?" -Inspect":"");
            worker=new Process { StartInfo=new ProcessStartInfo(powerShell,arguments) { UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden, WorkingDirectory=run, RedirectStandardOutput=true, RedirectStandardError=true, StandardOutputEncoding=Encoding.UTF8, StandardErrorEncoding=Encoding.UTF8 }, EnableRaisingEvents=true };
            worker.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e){ if(e.Data!=null) HandleLine(e.Data); };
            // Blank stderr lines are dropped; others are logged and kept as the failure text.
            worker.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e){ if(!String.IsNullOrWhiteSpace(e.Data)){ Append(e.Data); lastError=e.Data; } };
            worker.Start(); worker.BeginOutputReadLine(); worker.BeginErrorReadLine();
            // The local copy keeps the waiter tied to this process even if worker is later
            // replaced by a relaunch.
            var current=worker;
            // Waits on a pool thread and posts the exit code to the UI thread, where
            // WorkerFinished maps it to a state.
            Task.Run(delegate { current.WaitForExit(); int code=current.ExitCode; UI(delegate{ WorkerFinished(code); }); });
            status.Text="İşlemler başlatıldı"; detail.Text="Onay gerektiren üretici pencereleri otomatik gösterilir.";
        }
        /// <summary>
        /// Only lines with the eleven-character marker prefix are parsed; the rest of the line is
        /// JSON with kind and message. log only appends; other kinds set the status and may update
        /// detail, the window button or lastError. A missing key or bad JSON is logged and
        /// otherwise ignored.
        /// </summary>
        void HandleLine(string line){
            if(!line.StartsWith("@@ALRINIA@@")) return;
            try {
                var item=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(line.Substring(11));
                string kind=Convert.ToString(item["kind"]), text=Convert.ToString(item["message"]);
                UI(delegate {
                    if(kind=="log") Append(text); else { status.Text=text;
                        // attention means an installer needs input, so the form enables the window
                        // button and brings itself forward.
                        if(kind=="attention"){ detail.Text="Siz seçiminizi tamamlayınca arka planda devam edilecek."; windowButton.Enabled=true; Activate(); }
                        else if(kind=="running" || kind=="step") detail.Text="Şifreler, yer imleri ve uzantılar korunur. Bir adım bitmeden diğeri başlamaz.";
                        else if(kind=="error" || kind=="actionrequired") { lastError=text; Append(text); }
                        else if(kind=="complete" || kind=="paused" || kind=="reboot") Append(text);
                    }
                });
            } catch(Exception e){ Append("Durum iletisi okunamadı: "+e.Message); }
        }
        /// <summary>
        /// Runs on the UI thread after the worker exits; the exit code chooses between restart
        /// countdown, pause, account action, failure and completion.
        /// </summary>
        void WorkerFinished(int code){
            running=false; windowButton.Enabled=false;
            if(code==3010) {
                // The countdown starts ticking at 60 with the notice shown; auto-resume is not
                // armed until the countdown reaches zero.
                restartPending=true; rebooting=true; finished=false; paused=false; initialPaused=false; seconds=60; UpdateRestartControls(); ShowRestartNotice(); return;
            }
            // Exit 20 means the engine honoured pause.request after finishing its current step.
            if(code==20){ paused=true; status.Text="Geçerli adım tamamlandı; onarım duraklatıldı"; detail.Text="BAŞLAT ile kaldığı yerden sürdürebilirsiniz."; pauseButton.Text="BAŞLAT"; pauseButton.Enabled=true; progress.Style=ProgressBarStyle.Blocks; return; }
            if(code==21){
                // Exit 21 disarms auto-resume and leaves a paused state, so BAŞLAT relaunches
                // after the user works in the other account.
                try { ClearAutoResume(); } catch(Exception exception){ Fail(exception.Message); return; }
                paused=true; finished=false; rebooting=false; restartPending=false; CloseRestartNotice();
                status.Text="Windows hesabında işlem gerekiyor";
                detail.Text="İşlem kayıtlarında hesap ve uygulama listesi var. Tamamlayınca BAŞLAT'a basın.";
                pauseButton.Text="BAŞLAT"; pauseButton.Enabled=true; progress.Style=ProgressBarStyle.Blocks;
                if(!preview) MessageBox.Show(this,"Bazı uygulamalar başka bir hesaba ait veya birden fazla kurulum kaydı var.\r\n\r\nİşlem kayıtları düğmesinden hesap-islemi-gerekiyor.txt dosyasını açın. Belirtilen hesapta kaldırmayı tamamlayıp bu hesaba dönün ve BAŞLAT'a basın.\r\n\r\nOtomatik açılma kapalıdır.",
                    "Kullanıcı işlemi gerekiyor",MessageBoxButtons.OK,MessageBoxIcon.Information);
                return;
            }
            // Any other non-zero code fails, preferring the engine's last error over the bare
            // code.
            if(code!=0){ Fail(String.IsNullOrEmpty(lastError)?"İşlem tamamlanamadı. Sonuç kodu: "+code:lastError); return; }
            finished=true; status.Text=inspect?"Ön inceleme tamamlandı":"Onarım adımları tamamlandı"; detail.Text=inspect?"Bilgisayardaki programlara ve Chrome verilerine dokunulmadı.":"Kartınızı takın ve ALRINIA EBYS üzerinden imzalama işlemini deneyin."; progress.Style=ProgressBarStyle.Blocks; progress.Value=100; pauseButton.Text="Kapat"; pauseButton.Enabled=true;
        }

        /// <summary>
        /// Keeps at most one notice; the callback nulls the field when the notice closes itself, so
        /// OK or X only dismisses it and the countdown goes on.
        /// </summary>
        void ShowRestartNotice() {
            CloseRestartNotice();
            restartNotice=new RestartNotice(delegate{ restartNotice=null; });
            // In preview the notice is moved far off-screen and out of the taskbar so self-checks
            // can run without it showing.
            if(preview) { restartNotice.ShowInTaskbar=false; restartNotice.StartPosition=FormStartPosition.Manual; restartNotice.Location=new Point(-30000,-30000); }
            restartNotice.Show(this); restartNotice.Activate();
            Append("Belgelerinizi kaydedin. E-İmza Kaldırma ve Onarım uygulamasını kapatmayın; yeniden başlatmayı uygulama yönetecek.");
        }
        void CloseRestartNotice() {
            // The field is cleared before closing so the notice's own close callback has nothing
            // left to reset.
            var notice=restartNotice; restartNotice=null;
            if(notice!=null && !notice.IsDisposed){ notice.CloseFromApplication(); notice.Dispose(); }
        }
        void UpdateRestartControls() {
            // rebooting picks between ticking and held wording; seconds is the remaining time in
            // both.
            status.Text=rebooting?("Yeniden başlatma "+seconds+" saniye sonra"):("Yeniden başlatma duraklatıldı · Kalan süre: "+seconds+" saniye");
            detail.Text=rebooting?"Belgelerinizi kaydedin. E-İmza Kaldırma ve Onarım uygulamasını kapatmayın.":"Hazır olduğunuzda BAŞLAT düğmesine basın. Geri sayım kaldığı yerden devam eder.";
            pauseButton.Text=rebooting?"DURAKLAT":"BAŞLAT"; pauseButton.Enabled=true;
        }
        /// <summary>
        /// Holds the countdown at its current second and disarms auto-resume; the log line is
        /// written only if the countdown was actually ticking.
        /// </summary>
        void HoldRestart() {
            if(!restartPending) return;
            bool wasRebooting=rebooting; rebooting=false; UpdateRestartControls();
            try { ClearAutoResume(); }
            catch(Exception exception){ Fail(exception.Message); return; }
            if(wasRebooting) Append("Yeniden başlatma duraklatıldı. BAŞLAT ile kalan süreden devam edebilirsiniz.");
        }
        void ResumeRestart() {
            // Continues from the held second without arming anything; arming waits for zero.
            if(!restartPending || rebooting) return;
            rebooting=true; UpdateRestartControls();
            Append("Yeniden başlatma geri sayımı devam ediyor: "+seconds+" saniye.");
        }
        /// <summary>
        /// Returns true exactly once, on the tick that reaches zero, and then clears restartPending
        /// so later calls return false. From 60, the 60th call returns true.
        /// </summary>
        bool AdvanceRestartCountdown() {
            if(!restartPending || !rebooting) return false;
            seconds=Math.Max(0,seconds-1); UpdateRestartControls();
            if(seconds>0) return false;
            rebooting=false; restartPending=false; finished=true; CloseRestartNotice();
            pauseButton.Text="Kapat"; status.Text="Windows yeniden başlatılıyor";
            return true;
        }

        /// <summary>
        /// Preview self-check of the restart flow using the real button and notice; each step
        /// throws if the state differs from the expected counts.
        /// </summary>
        internal void TestRestartNoticeFlow(string previewPath) {
            if(!preview) throw new InvalidOperationException("Preview only");
            pauseButton.Enabled=true; pauseButton.PerformClick();
            if(!initialPaused || pauseButton.Text!="BAŞLAT") throw new Exception("Initial pause failed");
            pauseButton.PerformClick();
            if(initialPaused || pauseButton.Text!="DURAKLAT" || seconds!=10) throw new Exception("Initial resume failed");
            WorkerFinished(3010);
            if(!restartPending || !rebooting || seconds!=60 || restartNotice==null || !restartNotice.Visible || pauseButton.Text!="DURAKLAT") throw new Exception("Restart warning missing");
            // Thirteen ticks take 60 down to 47 without reaching zero.
            for(int index=0; index<13; index++) if(AdvanceRestartCountdown()) throw new Exception("Early restart requested");
            restartNotice.OkButton.PerformClick(); Application.DoEvents();
            if(!rebooting || !restartPending || restartNotice!=null || seconds!=47) throw new Exception("TAMAM changed countdown state");
            if(AdvanceRestartCountdown() || seconds!=46) throw new Exception("TAMAM stopped countdown");
            SaveRestartPreview(previewPath,"_Ana_Ekran");
            ShowRestartNotice(); restartNotice.Close(); Application.DoEvents();
            if(!rebooting || !restartPending || restartNotice!=null || pauseButton.Text!="DURAKLAT") throw new Exception("X changed countdown state");
            if(AdvanceRestartCountdown() || seconds!=45) throw new Exception("X stopped countdown");
            pauseButton.PerformClick();
            if(rebooting || !restartPending || pauseButton.Text!="BAŞLAT") throw new Exception("Main pause failed");
            // While held, seventy ticks must leave the count at 45.
            for(int index=0; index<70; index++) if(AdvanceRestartCountdown()) throw new Exception("Paused countdown requested restart");
            if(seconds!=45) throw new Exception("Paused time changed");
            ShowRestartNotice(); restartNotice.OkButton.PerformClick(); Application.DoEvents();
            if(rebooting || restartNotice!=null || seconds!=45) throw new Exception("TAMAM resumed paused countdown");
            ShowRestartNotice(); restartNotice.Close(); Application.DoEvents();
            if(rebooting || restartNotice!=null || seconds!=45) throw new Exception("X resumed paused countdown");
            SaveRestartPreview(previewPath,"_Ana_Ekran_Duraklatildi");
            pauseButton.PerformClick();
            if(!rebooting || restartNotice!=null || seconds!=45 || pauseButton.Text!="DURAKLAT") throw new Exception("Main start failed or reopened notice");
            if(AdvanceRestartCountdown() || seconds!=44) throw new Exception("Resumed countdown failed");
            pauseButton.PerformClick(); pauseButton.PerformClick();
            if(!rebooting || seconds!=44 || pauseButton.Text!="DURAKLAT") throw new Exception("Repeated toggle failed");
            int completions=0;
            // From 44, the 44th tick completes; the remaining six return false because
            // restartPending is cleared.
            for(int index=0; index<50; index++) if(AdvanceRestartCountdown()) completions++;
            if(completions!=1 || restartPending || rebooting || !finished || restartNotice!=null) throw new Exception("Restart countdown completion invalid");
        }
        /// <summary>
        /// Renders the form to a PNG beside path with suffix added to its file name; DoEvents lets
        /// pending paints finish first.
        /// </summary>
        void SaveRestartPreview(string path,string suffix) {
            if(!preview) throw new InvalidOperationException("Preview only");
            Application.DoEvents();
            using(var bitmap=new Bitmap(Width,Height)) {
                DrawToBitmap(bitmap,new Rectangle(Point.Empty,Size));
                bitmap.Save(Path.Combine(Path.GetDirectoryName(path),Path.GetFileNameWithoutExtension(path)+suffix+".png"));
            }
        }

        /// <summary>
        /// Preview self-check that auto-resume is armed only when the restart is committed and
        /// cleared by failure, account action and user close.
        /// </summary>
        internal void TestStartupControl() {
            if(!preview) throw new InvalidOperationException("Preview only");
            previewResumeArmed=true; ClearAutoResume();
            if(previewResumeArmed || restartCommitted) throw new Exception("Startup task not consumed");
            WorkerFinished(3010);
            if(previewResumeArmed || restartCommitted) throw new Exception("Waiting for restart armed a task");
            HoldRestart(); ResumeRestart();
            if(previewResumeArmed) throw new Exception("Pause/resume armed a task early");
            CloseRestartNotice(); ArmAutoResume();
            if(!previewResumeArmed || !restartCommitted) throw new Exception("Committed restart not armed");
            // A simulated Windows shutdown after commit must keep the flag so the reboot
            // relaunches.
            OnClosing(this,new FormClosingEventArgs(CloseReason.WindowsShutDown,false));
            if(!previewResumeArmed) throw new Exception("Intended restart lost continuation");
            ClearAutoResume();
            if(previewResumeArmed) throw new Exception("Next launch did not consume task");
            ArmAutoResume(); Fail("TEST: cancellation or failure");
            if(previewResumeArmed || restartCommitted) throw new Exception("Failure left startup armed");
            ArmAutoResume(); WorkerFinished(21);
            if(previewResumeArmed || restartCommitted || !paused || finished || pauseButton.Text!="BAŞLAT") throw new Exception("Account action did not disarm and offer retry");
            ArmAutoResume(); OnClosing(this,new FormClosingEventArgs(CloseReason.UserClosing,false));
            if(previewResumeArmed || restartCommitted) throw new Exception("User closing left startup armed");
        }

        void ClearAutoResume() {
            // restartCommitted is cleared before Disarm, so it is already false if Disarm throws.
            restartCommitted=false;
            if(preview) previewResumeArmed=false;
            else if(!inspect) ResumeRegistration.Disarm();
        }
        void ArmAutoResume() {
            // restartCommitted is set only after Arm returns, so a throwing Arm leaves it false.
            if(preview) previewResumeArmed=true; else ResumeRegistration.Arm(run);
            restartCommitted=true;
        }
        /// <summary>
        /// Puts the form in a final stopped state with the button reading Kapat, which closes the
        /// form because finished is set; a failure to disarm is only logged.
        /// </summary>
        void Fail(string text){ running=false; finished=true; rebooting=false; restartPending=false; CloseRestartNotice(); status.Text="İşlem durduruldu"; detail.Text="Hata çözülmeden sonraki adıma geçilmez."; lastError=text; Append(text);
            try { ClearAutoResume(); Append("Otomatik açılma kapalı. Onarımı yeniden başlatmak için uygulamayı kendiniz açın."); }
            catch(Exception exception) { Append("Otomatik açılma kaydı kapatılamadı: "+exception.Message); }
            progress.Style=ProgressBarStyle.Blocks; pauseButton.Enabled=true; pauseButton.Text="Kapat"; }

        async void Tick(object sender,EventArgs e){
            // The elapsed time is computed from started on every tick, whatever branch follows.
            elapsed.Text="Geçen süre: "+(DateTime.Now-started).ToString(@"hh\:mm\:ss")+"   ·   Deniz Örnekoğlu";
            if(restartPending) {
                if(AdvanceRestartCountdown()) {
                    try {
                        // Arming before shutdown.exe lets the app reopen after the reboot; if the
                        // request fails, Fail disarms again.
                        ArmAutoResume();
                        var startInfo=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"shutdown.exe"),"/r /t 0") { UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden };
                        using(var shutdown=Process.Start(startInfo)) {
                            await Task.Run(delegate { shutdown.WaitForExit(); });
                            // A non-zero exit from shutdown.exe means Windows refused the restart.
                            if(shutdown.ExitCode!=0) throw new Exception("Yeniden başlatma isteği kabul edilmedi.");
                        }
                        // Reached when the request was accepted but Windows has not restarted yet.
                        detail.Text="Açık bir uygulama engelliyorsa kaydedip Windows'u elle yeniden başlatın.";
                    } catch(Exception exception) { Fail(exception.Message); }
                }
                return;
            }
            // A held start countdown stops here, so seconds keeps its value until BAŞLAT.
            if(initialPaused) return;
            // The start countdown runs only before any start: from 10, nine ticks show 9 down to 1
            // and the tenth calls BeginWork.
            if(!running && !finished && !paused && !starting) {
                seconds--;
                if(seconds<=0) BeginWork(); else status.Text="Onarım "+seconds+" saniye içinde başlayacak";
                return;
            }
            // Window monitoring needs a live worker and no scan already in flight.
            if(!running || monitorBusy || worker==null || worker.HasExited) return;
            int workerId=worker.Id; monitorBusy=true;
            try {
                // The process tree is read on a pool thread; window enumeration and showing stay
                // on the UI thread.
                List<int> tree=await Task.Run(delegate{return Native.Descendants(workerId);});
                descendants=tree;
                var current=Native.Windows(tree); windowButton.Enabled=current.Count>0;
                // HashSet.Add returns false for handles seen before, so each window is brought
                // forward once per launch.
                foreach(IntPtr handle in current) if(seenWindows.Add(handle)) { Native.Show(handle); detail.Text="Kurulum penceresi açık. Gerekli seçimleri tamamlayın; ardından devam edilir."; }
            } catch { } finally { monitorBusy=false; }
        }
        /// <summary>
        /// One button whose meaning follows state: restart hold or resume, relaunch after pause,
        /// pause request while running, start-countdown hold before start, and close once finished.
        /// </summary>
        void PauseClicked(object sender,EventArgs e){
            if(restartPending) {
                if(rebooting) HoldRestart(); else ResumeRestart();
                return;
            }
            // The request file is deleted first so the relaunched engine does not pause again
            // straight away.
            if(paused){ File.Delete(Path.Combine(run,"pause.request")); LaunchWorker(); }
            else if(running) RequestPause();
            else if(!finished && !starting) {
                initialPaused=!initialPaused;
                pauseButton.Text=initialPaused?"BAŞLAT":"DURAKLAT";
                status.Text=initialPaused?"Onarım duraklatıldı":"Onarım "+seconds+" saniye içinde başlayacak";
                detail.Text=initialPaused?"Hazır olduğunuzda BAŞLAT düğmesine basın.":"Açık çalışmalarınızı kaydedin. Temizlik sonrası yeniden başlatılır.";
            } else { finished=true; Close(); }
        }
        /// <summary>
        /// The engine notices the file at its next boundary; the button stays disabled until the
        /// worker exits, and auto-resume is cleared. Errors are only logged.
        /// </summary>
        void RequestPause(){ try { File.WriteAllText(Path.Combine(run,"pause.request"),"Pause at the next safe boundary."); pauseButton.Enabled=false; detail.Text="Geçerli işlem bitince duraklatılacak. Kurulum zorla kesilmez."; ClearAutoResume(); } catch(Exception exception){ Append(exception.Message); } }
        void OnClosing(object sender,FormClosingEventArgs e){
            // A Windows shutdown after a committed restart keeps the registration so the app
            // reopens after the reboot.
            if(e.CloseReason==CloseReason.WindowsShutDown && restartCommitted) { timer.Stop(); return; }
            if(starting) { e.Cancel=true; return; }
            // Closing while the worker runs is refused and turned into a pause request, so no
            // installer is cut off mid-step.
            if(running) { e.Cancel=true; RequestPause(); return; }
            // Any countdown is held and the notice closed before auto-resume is cleared for a
            // normal close.
            if(restartPending) { HoldRestart(); CloseRestartNotice(); }
            try { ClearAutoResume(); }
            catch(Exception exception){ Append("Otomatik açılma kapatılamadı: "+exception.Message); if(!preview) MessageBox.Show(this,"Otomatik açılma kaydı kapatılamadı: "+exception.Message,"Otomatik açılma",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
            timer.Stop();
        }
        /// <summary>
        /// Opens the run's logs folder in Explorer only when it exists.
        /// </summary>
        void OpenLogs(){ if(run!=null && Directory.Exists(Path.Combine(run,"logs"))) Process.Start(new ProcessStartInfo("explorer.exe",Package.Quote(Path.Combine(run,"logs"))){ UseShellExecute=true }); }
        /// <summary>
        /// Closes any restart notice and disposes the timer and worker process along with the form.
        /// </summary>
        protected override void Dispose(bool disposing){ if(disposing){ CloseRestartNotice(); if(timer!=null)timer.Dispose(); if(worker!=null)worker.Dispose(); } base.Dispose(disposing); }
    }
}
