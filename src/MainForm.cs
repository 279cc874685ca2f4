/*
 * Runs a Windows Forms window that starts system, cleanup, restore, power and FPS-capture actions
 * from a row of buttons and shows each result as text. Every action that returns text goes through
 * Run, which moves the work off the UI thread, locks the buttons while it runs and turns the
 * text's opening word into a status message. PlanClean builds a preview dialog, asks for a single
 * confirmation and then passes a cancellable batch to Run. The FPS buttons share the before and
 * after statistics fields, so a capture or CSV load for either stage can complete a comparison
 * report.
 */
using System.Diagnostics;

namespace PCOptimizer;

sealed class MainForm:Form
{
 /// <summary>
 /// The before and after fields hold the last parsed statistics for each stage, and Compare needs
 /// both. captureAsBefore is set when a capture starts and read when it stops, so it decides which
 /// stage the stopped capture fills.
 /// </summary>
 readonly TextBox output;readonly Label status;FrameStats? before,after;bool captureAsBefore=true;readonly PresentMonCapture capture;readonly FlowLayoutPanel buttons;
  /// <summary>
  /// The cancellation field holds the token source of the most recent Run and is reset to null only
  /// by that same run.
  /// </summary>
  readonly Button cancel;readonly ProgressBar progress;CancellationTokenSource? cancellation;
 internal MainForm(){
 output=new(){ContextMenuStrip=LocalizedEditMenu.Strip(),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Font=new("Segoe UI",10)};
 status=new(){Text="Hazır — çevrimdışı",Dock=DockStyle.Bottom,Height=26};capture=new();
 buttons=new(){Dock=DockStyle.Top,Height=150,AutoScroll=true,Padding=new(6)};
 cancel=new(){Text="İşlemi İptal Et",Dock=DockStyle.Bottom,Height=30,Enabled=false};
 progress=new(){Dock=DockStyle.Bottom,Height=10,Style=ProgressBarStyle.Marquee,Visible=false};
 Text="PC Optimizer Pro — "+Words.T("Teknik Araçlar","Technical Tools");MinimumSize=new(800,600);Size=new(1050,700);StartPosition=FormStartPosition.CenterScreen;
 Controls.Add(output);Controls.Add(status);Controls.Add(cancel);Controls.Add(progress);Controls.Add(buttons);
 // The cancel button is enabled only for runs started as cancellable, so in practice this handler
 // only reaches the PlanClean batch.
 cancel.Click+=(_,_)=>{cancellation?.Cancel();status.Text="İptal isteniyor; tamamlanan işlemler korunur.";};
 // Real-setting validation first requires Acceptance.ValidationReady and then a Yes answer. Disk
 // analysis also needs a Yes answer before it runs.
 Btn("Sistemimi Analiz Et",async(_,_)=>await Run(()=>Engine.Inventory(),true));Btn("FINAL ACCEPTANCE TEST",async(_,_)=>await Run(()=>Acceptance.RunAsync().GetAwaiter().GetResult(),false));Btn("Gerçek Ayar Doğrulaması",async(_,_)=>{if(!Acceptance.ValidationReady){status.Text="Önce kabul testini çalıştırın ve kritik denetimleri geçin";return;}if(TechnicalLanguage.Show("Bu isteğe bağlı doğrulama, yalnızca Game Mode değeri 0 ise önce yedekler, 1 yapar ve hemen eski 0 değerine geri alır. Önceki yedek veya çakışma varsa atlar. Hata durumunda yedek korunur; güç, başlangıç ve dosyalar değiştirilmez. Devam edilsin mi?","Gerçek ayar doğrulaması — tek onay",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes){status.Text="İptal edildi";return;}await Run(Acceptance.ValidateRealGameMode,false);});Btn("Otomatik Optimize Et",async(_,_)=>await PlanClean(true));Btn("PC Temizle",async(_,_)=>await PlanClean(false));Btn("Disk Bakımı (Analiz)",async(_,_)=>{if(TechnicalLanguage.Show("Windows Storage API ile sistem birimi analiz edilsin mi? Yönetici yetkisi gerekir. Bilinen oyunlar sırasında ertelenir; başka oyun veya kurulum varsa iptal edin. ReTrim ve defrag uygulanmaz.","Disk analizi",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes){status.Text="İptal edildi";return;}await Run(DiskMaintenance.AnalyzeSystemVolume,false);});
 // Power plan changes are refused while Acceptance.BlockChanges is set.
 Btn("Oyun Performansı",async(_,_)=>{if(Acceptance.BlockChanges){status.Text="Kabul testi engeli: ayar değişikliği kapalı";return;}if(TechnicalLanguage.Show("İsteğe bağlı: Windows Dengeli güç planı etkinleştirilsin mi? Önceki plan yedeklenir. OEM planındaki özel ayarlar değişebilir; FPS artışı garanti edilmez. GPU tercihi ve pencere oyunlarını Windows Grafik ayarlarından inceleyin.","İsteğe bağlı güç planı",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes){status.Text="İptal edildi";return;}await Run(PowerPlan.ApplyBalanced,false);});
 // Restore is not gated by the acceptance blocks, so undoing changes stays possible when changes
 // are blocked.
 Btn("İşlemleri Geri Al",async(_,_)=>{if(TechnicalLanguage.Show("Final yedeklerindeki Game Mode ve başlangıç değişiklikleri geri alınsın mı? Silinmiş dosyalar geri getirilemez.","Onay",MessageBoxButtons.YesNo)!=DialogResult.Yes){status.Text="İptal edildi";return;}await Run(RestoreAll,false);});
 // Inspect(false) only reports on preparation backups. Inspect(true) archives the unchanged ones,
 // so it asks for confirmation first.
 Btn("Hazırlık Yedeklerini İncele",async(_,_)=>await Run(()=>PendingRecovery.Inspect(false),false));Btn("Değişmemiş Hazırlıkları Arşivle",async(_,_)=>{if(TechnicalLanguage.Show("Yalnızca mevcut ayar ile yedekteki önceki değer aynıysa hazırlık yedeği silinmeden arşivlenir. Sistem ayarları değiştirilmez. Devam?","Yedek incelemesi",MessageBoxButtons.YesNo)!=DialogResult.Yes){status.Text="İptal edildi";return;}await Run(()=>PendingRecovery.Inspect(true),false);});Btn("FPS Kaydı Başlat",async(_,_)=>await StartCapture());Btn("FPS Kaydını Durdur",async(_,_)=>await StopCapture());
 Btn("FPS CSV Önce",async(_,_)=>await LoadCsv(true));Btn("FPS CSV Sonra",async(_,_)=>await LoadCsv(false));Btn("Önce/Sonra Raporu",(_,_)=>Compare());
 Btn("Raporlar / Günlükler",(_,_)=>{Directory.CreateDirectory(Engine.Root);Process.Start(new ProcessStartInfo(Engine.Root){UseShellExecute=true});});
 // The Shown handler runs the inventory with report set to true, so every launch writes an
 // analysis report.
 Btn("Sınırlamalar",(_,_)=>TechnicalLanguage.Show("Bu eski pencere dosya silmez; temizlik yalnız ana arayüzde, şifreli yedekli ve geri alınabilir yapılır. Windows Temp seçeneği ayrıca onay ve yönetici gerektirir; gerçek Windows Temp üzerinde test edilmedi. Başlangıç girdileri sadece imza ve uygulama adı doğrulanırsa ve kullanıcı seçerse değiştirilir. Disk bakımı ve oyun güç profili otomatik uygulanmaz. WMI sensörleri donanıma bağlıdır.","Sınırlamalar",MessageBoxButtons.OK));TechnicalLanguage.Apply(this);Shown+=async(_,_)=>await Run(()=>Engine.Inventory(),true);}
 /// <summary>
 /// The field and the local own both point to the new source. The local lets the finally block
 /// dispose exactly this run's source even if a later run has replaced the field.
 /// </summary>
 async Task Run(Func<string> action,bool report,bool cancellable=false){buttons.Enabled=false;cancel.Enabled=cancellable;progress.Visible=true;var own=cancellation=new();status.Text=cancellable?"Çalışıyor...":"Çalışıyor; başlayan Windows API çağrısı kesilemez.";
  // Status is chosen from the result's opening word, checked in order. For example, text beginning
  // with "Kısmi işlem" shows "Kısmi işlem", and any other opening shows the generic ready message.
  try{string text=await Task.Run(action);output.Text=text;status.Text=text.StartsWith("Atlandı",StringComparison.Ordinal)?"Atlandı":text.StartsWith("Zaten",StringComparison.Ordinal)?"Zaten uygun":text.StartsWith("İptal",StringComparison.Ordinal)?"İptal edildi":text.StartsWith("Kısmi",StringComparison.Ordinal)?"Kısmi işlem":"İşlem sonuçları hazır";if(report)
   {string path=Engine.Report("Sistem analizi",text);output.AppendText("\r\nRapor: "+path);}}
  catch(OperationCanceledException){status.Text="İptal edildi";output.AppendText(
   "\r\nİptal edildi. Önceden tamamlanan adımlar korunur; silinen dosyalar geri alınamaz.");}
  catch(Exception ex){bool notRestored=ex is RollbackFailedException;status.Text=notRestored?Words.T("GERİ ALINAMADI / yarım kaldı","NOT RESTORED / left half-changed"):"Başarısız";output.Text="İşlem başarısız: "+ex.Message;try{Engine.Log("Hata: "+ex.GetType().Name+": "+ex.Message);}catch(Exception log){output.AppendText("\r\n"+Words.T("Hata günlüğe yazılamadı: ","The error could not be written to the log: ")+RollbackNotice.Describe(log));}string? note=RollbackGuard.NoteOf(ex);if(note!=null)output.AppendText("\r\n"+note);}
  // A cleanup confirmed while another action runs overlaps it. The older run then leaves the newer
  // one's token source and the disabled buttons alone.
  finally{own.Dispose();if(cancellation==own){cancellation=null;progress.Visible=false;cancel.Enabled=false;buttons.Enabled=true;}}}
 /// <summary>
 /// ToString gives the combo box its display text, for example "game (PID 4120)".
 /// </summary>
 sealed record ProcessChoice(int Id,string Name){public override string ToString()=>Name+" (PID "+Id+")";}
 async Task PlanClean(bool includeGameMode){
  // No preview is built if the acceptance test blocks changes or any journal or store still has
  // pending operations.
  if(Acceptance.BlockChanges||ProfileJournal.Pending()>0||GpuOperationStore.PendingCount()>0||PhysicalGpuValidation.PendingRuns().Length>0||OptimizationPlan.Pending()>0||ReversibleCleanup.Pending()>0)
  {status.Text="Kabul testi engeli";output.Text="Kabul testinde güvenlik denetimi başarısız veya atlandı. Bu oturumda ayar değişiklikleri ve temizlik kapalıdır; geri alma kullanılabilir.";return;}
  // These start empty so that the plan text can still be formatted when a preview or the startup
  // scan fails.
  string? root=null;string? windowsRoot=null;List<CleanItem> items=[];List<CleanItem> windowsItems=[];string? cleanError=null;
  string? windowsError=null;List<StartupEntry> candidates=[];
  try{
   root=SafeCleanup.UserTempRoot();
   // The user Temp preview covers candidates older than 7 days. In PC Temizle mode a failure here
   // ends the method, because cleanup is the only action that mode offers.
   items=await Task.Run(()=>SafeCleanup.Preview(root!,DateTime.UtcNow,7));
  }
  catch(Exception ex){cleanError=ex.Message;if(!includeGameMode){status.Text="Atlandı";output.Text="Temizlik önizlemesi oluşturulamadı: "+ex.Message;return;}}
  // A Windows Temp failure only records its message. windowsRoot stays set if the root was found
  // but the preview itself threw.
  try{windowsRoot=SafeCleanup.WindowsTempRoot();windowsItems=await Task.Run(()=>SafeCleanup.Preview(windowsRoot,DateTime.UtcNow,14));}catch(Exception ex){windowsError=ex.Message;}
  // Startup candidates are read only in optimize mode. A read failure is appended to cleanError so
  // that it appears in the plan text.
  if(includeGameMode){try{candidates=await Task.Run(StartupManager.Candidates);}catch(Exception ex){cleanError=(cleanError??"")+" Başlangıç listesi okunamadı: "+ex.Message;}}
  string details=string.Join("\r\n",items.Select(x=>Path.GetFileName(x.Path)+" ("+x.Size+" bayt)"));
  string windowsDetails=string.Join("\r\n",windowsItems.Select(x=>Path.GetFileName(x.Path)+" ("+x.Size+" bayt)"));
  string undemonstrated=includeGameMode
   ?"Gerçek kayıt defteri geri alma testi ve tüm bağlantı/izin senaryoları doğrulanmadı. Bu nedenle Game Mode, başlangıç girdileri ve temizlik varsayılan olarak seçili değildir. Açıkça seçilmedikçe işlem yapılmaz.\r\n"
   :"";
  // Sizes are bytes divided by 1048576. For example, 2621440 bytes shows as 2.50 MB.
  string plan=undemonstrated+$"Kullanıcı Temp kökü: {items.Count} aday dosya, {items.Sum(x=>x.Size)/1048576.0:F2} MB; 7 günden eski .tmp/.temp.\r\n{details}\r\n{cleanError}\r\n"+
   $"Windows Temp (ayrı, seçilmedikçe kapalı): {windowsItems.Count} aday, {windowsItems.Sum(x=>x.Size)/1048576.0:F2} MB; 14 günden eski .tmp/.temp.\r\n{windowsDetails}\r\n{windowsError}\r\n"+
   "Kilitli veya değişen dosyalar atlanır. "+
   "Bu eski pencere dosya silmez; yalnız önizleme gösterir. Bilinen oyunlar algılanır; diğer oyun veya kurulumlar çalışıyorsa iptal edin.";
  using Form dialog=new(){Text="İşlem önizlemesi ve tek onay",Width=760,Height=570,StartPosition=FormStartPosition.CenterParent};
  TextBox preview=new(){ContextMenuStrip=LocalizedEditMenu.Strip(),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Text=plan};
  // Names are added in candidate order and start unchecked, so a checked index maps straight back
  // to candidates.
  var startupList=new CheckedListBox{Dock=DockStyle.Bottom,Height=110,CheckOnClick=true};foreach(var x in candidates)startupList.Items.Add(x.Name,false);
  // Every box starts unchecked. Game Mode and user Temp are hidden in PC Temizle mode, and Windows
  // Temp is disabled when no root was found.
  var panel=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=80,AutoSize=false};var game=new CheckBox{Text="Game Mode (gerçek geri alma testi eksik)",AutoSize=true,Checked=false,Visible=includeGameMode};var cleanup=new CheckBox{Text="Temp temizliği (bu pencerede silme yok)",AutoSize=true,Checked=false,Visible=includeGameMode};var windowsCleanup=new CheckBox{Text="Windows Temp (14 gün, yönetici, test edilmedi)",AutoSize=true,Checked=false,Enabled=windowsRoot!=null};panel.Controls.Add(game);panel.Controls.Add(cleanup);panel.Controls.Add(windowsCleanup);
  Button ok=new(){Text="Onayla ve uygula",Dock=DockStyle.Bottom,Height=38,DialogResult=DialogResult.OK};
  Button cancelButton=new(){Text="İptal",Dock=DockStyle.Bottom,Height=32,DialogResult=DialogResult.Cancel};
  dialog.Controls.Add(preview);dialog.Controls.Add(startupList);dialog.Controls.Add(panel);dialog.Controls.Add(ok);dialog.Controls.Add(cancelButton);dialog.AcceptButton=ok;dialog.CancelButton=cancelButton;TechnicalLanguage.Apply(dialog);
  if(dialog.ShowDialog(this)!=DialogResult.OK){status.Text="İptal edildi";return;}
  // Even after OK, nothing runs unless the user agreement is accepted.
  if(!UserAgreement.IsAccepted()){status.Text="Sözleşme kabul edilmedi: değişiklik yapılmaz.";return;}
  var selected=startupList.CheckedIndices.Cast<int>().Select(i=>candidates[i]).ToArray();
  // In PC Temizle mode the hidden cleanup box is ignored and cleanup counts as selected. In
  // optimize mode it counts only if the box is checked.
  bool applyGameMode=includeGameMode&&game.Checked;bool applyCleanup=!includeGameMode||cleanup.Checked;bool applyWindowsCleanup=windowsCleanup.Checked;
  // Here nothing was chosen, so Run is never entered and no report is written.
  if(!applyGameMode&&!applyCleanup&&!applyWindowsCleanup&&selected.Length==0){status.Text="Atlandı: işlem seçilmedi.";output.Text="Doğrulanmamış işlemler varsayılan olarak kapalıdır; hiçbir ayar veya dosya değiştirilmedi.";return;}
  // Run assigns the cancellation field before it starts this lambda, so the token read here
  // belongs to this batch. The inventory is captured first to serve as the report's before
  // snapshot.
  await Run(()=>{cancellation!.Token.ThrowIfCancellationRequested();var bilgiBefore=Engine.Inventory();List<string> changed=[];bool failed=false;bool cancelled=false;
   // Cancellation is rethrown so that Run shows its cancelled message. Any other failure is
   // recorded, and the rest of the batch still runs.
   if(applyGameMode){try{cancellation!.Token.ThrowIfCancellationRequested();changed.Add(Engine.Apply());}catch(OperationCanceledException){throw;}catch(Exception ex){changed.Add("Başarısız: Game Mode: "+ex.Message+(RollbackGuard.NoteOf(ex) is {} gm?" "+gm:""));failed=true;}}
   // Cancellation is checked before each startup item. For example, if cancel is pressed while the
   // first of three items is running, the loop stops before the second. Each item's failure is
   // recorded on its own.
   foreach(var startupOperation in selected){if(cancellation!.IsCancellationRequested){changed.Add("İptal edildi: kalan başlangıç öğeleri atlandı.");cancelled=true;break;}try{var message=StartupManager.DisableVerified(startupOperation);changed.Add(message);Engine.Log(message);}catch(Exception ex){changed.Add("Başarısız: başlangıç "+startupOperation.Name+": "+ex.Message+(RollbackGuard.NoteOf(ex) is {} su?" "+su:""));failed=true;}}
   // Every branch only records a message or a log line. None of them deletes a file, including the
   // final one.
   try{if(!applyCleanup){changed.Add("Atlandı: Temp temizliği seçilmedi.");}
    else if(cancellation!.IsCancellationRequested){changed.Add("İptal edildi: temizlik başlatılmadı.");cancelled=true;}
    else if(root==null){changed.Add("Atlandı: güvenli Temp kökü doğrulanamadı.");}
    else if(Engine.KnownGameRunning()){changed.Add("Atlandı: bilinen bir oyun çalışıyor; temizlik ertelendi.");}
    else{changed.Add("Atlandı: bu eski pencere dosya silmez; şifreli yedekli ve geri alınabilir temizlik ana arayüzdedir.");Engine.Log("Eski pencere: kalıcı silme kaldırıldı; Temp temizliği atlandı.");}}catch(OperationCanceledException){throw;}catch(Exception ex){changed.Add("Başarısız: temizlik: "+ex.Message);failed=true;}
   // Windows Temp follows the same pattern. A missing root or a running known game both give the
   // same skip message.
   try{if(!applyWindowsCleanup){changed.Add("Atlandı: Windows Temp seçilmedi.");}
    else if(cancellation!.IsCancellationRequested){changed.Add("İptal edildi: Windows Temp temizliği başlatılmadı.");cancelled=true;}
    else if(windowsRoot==null||Engine.KnownGameRunning()){changed.Add("Atlandı: Windows Temp veya oyun durumu uygun değil.");}
    else{changed.Add("Atlandı: bu eski pencere Windows Temp dosyası silmez; geri alınamaz silme kaldırıldı.");Engine.Log("Eski pencere: Windows Temp kalıcı silme kaldırıldı; atlandı.");}}catch(OperationCanceledException){throw;}catch(Exception ex){changed.Add("Başarısız: Windows Temp: "+ex.Message);failed=true;}
   // The header wording matches the prefixes Run checks: "İptal" becomes the cancelled status and
   // "Kısmi" becomes the partial status. Cancellation outranks failure.
   string result=(cancelled?"İptal edildi; tamamlanan işlemler korunur.\r\n":failed?"Kısmi işlem\r\n":"İşlem sonuçları\r\n")+string.Join("\r\n",changed);
   // A report failure is added to the result text instead of being thrown, so the completed
   // changes are still shown.
   try{var bilgiAfter=Engine.Inventory();var reportPath=Engine.Report("Optimizasyon öncesi ve sonrası","ÖNCE\r\n"+bilgiBefore+"\r\nİŞLEMLER\r\n"+result+"\r\nSONRA\r\n"+bilgiAfter+"\r\nAnlık sistem örnekleri FPS veya performans kazancı kanıtı değildir.");result+="\r\nTürkçe HTML raporu: "+reportPath;}catch(Exception ex){result+="\r\nRapor oluşturulamadı: "+ex.Message;}
   // The report flag is false because the lambda already wrote its own before-and-after report.
   // The final true makes the run cancellable.
   return result;},false,true);}
 /// <summary>
 /// Game Mode, startup and power plan are restored in that order, each in its own try block, so one
 /// failure does not stop the others.
 /// </summary>
 static string RestoreAll(){List<string> messages=[];bool failed=false;
  try{messages.Add(Engine.Restore());}catch(Exception ex){messages.Add("Başarısız: Game Mode geri alma: "+ex.Message);failed=true;}
  // Startup restore returns one message per entry. The batch counts as failed if any message
  // starts with "Başarısız".
  try{var startupResults=StartupManager.Restore(new RegistryStartupStore(),StartupManager.Folder,Environment.MachineName,Engine.Sid(),null);messages.AddRange(startupResults);failed|=startupResults.Any(x=>x.StartsWith("Başarısız",StringComparison.Ordinal));}catch(Exception ex){messages.Add("Başarısız: başlangıç geri alma: "+ex.Message);failed=true;}
  try{messages.Add(PowerPlan.Restore());}catch(Exception ex){messages.Add("Başarısız: güç planı geri alma: "+ex.Message);failed=true;}
  return StartupManager.SummarizeRestore(messages,failed);}
 async Task StartCapture(){
  // A capture is refused while the acceptance test blocks FPS capture, or while a capture is
  // already running.
  if(Acceptance.BlockFps){status.Text="Kabul testi engeli: FPS kaydı kapalı";return;}
  if(capture.IsRunning){status.Text="Kayıt zaten çalışıyor";return;}
  using Form picker=new(){Text="Oyun sürecini ve ölçüm aşamasını seçin",Width=560,Height=200,StartPosition=FormStartPosition.CenterParent};
  ComboBox process=new(){Dock=DockStyle.Top,DropDownStyle=ComboBoxStyle.DropDownList};List<ProcessChoice> choices=[];
  // Reading ProcessName can throw for a process that has already exited, and that entry is
  // skipped. Each Process object is disposed whether or not it was added.
  foreach(var item in Process.GetProcesses()){try{choices.Add(new(item.Id,item.ProcessName));}catch{}finally{item.Dispose();}}
  foreach(var choice in choices.OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase))process.Items.Add(choice);
  // The stage defaults to "Önce" until before statistics exist, then to "Sonra".
  FlowLayoutPanel stage=new(){Dock=DockStyle.Fill};var roleBefore=new RadioButton{Text="Önce",Checked=before==null,AutoSize=true};var roleAfter=new RadioButton{Text="Sonra",Checked=before!=null,AutoSize=true};stage.Controls.Add(roleBefore);stage.Controls.Add(roleAfter);
  Button start=new(){Text="Kayıt başlat",Dock=DockStyle.Bottom,DialogResult=DialogResult.OK};
  picker.Controls.Add(stage);picker.Controls.Add(process);picker.Controls.Add(start);picker.AcceptButton=start;TechnicalLanguage.Apply(picker);
  // Closing the picker without selecting a process cancels the capture.
  if(picker.ShowDialog(this)!=DialogResult.OK||process.SelectedItem is not ProcessChoice selected){status.Text="İptal edildi";return;}
  // The stage is stored before StartAsync runs, so StopCapture files its statistics under the
  // stage chosen here.
  captureAsBefore=roleBefore.Checked;
  try{status.Text="FPS kaydı kontrol ediliyor";output.Text=await capture.StartAsync(selected.Id);status.Text="FPS kaydı başlatıldı";}
  catch(Exception ex){status.Text="Başarısız";output.Text=ex.Message;}
 }
 /// <summary>
 /// A result starting with "Atlandı" means there is nothing to parse, so the CSV step is skipped.
 /// </summary>
 async Task StopCapture(){try{status.Text="Kayıt durduruluyor";var result=await capture.StopAsync();if(result.StartsWith("Atlandı",StringComparison.Ordinal)){status.Text="Atlandı";output.Text=result;return;}
   // A null result means the user closed the stream picker, so the capture is kept but no
   // statistics are stored.
   status.Text="CSV analiz ediliyor";var stats=await ParseCsvInteractive(capture.OutputPath);if(stats is null){status.Text="Kayıt alındı; analiz iptal edildi";output.Text=result;return;}
   if(captureAsBefore)before=stats;else after=stats;
   // Once both stages are filled, the comparison report is written automatically.
   output.Text=result+"\r\n"+FormatStats(captureAsBefore?"ÖNCE":"SONRA",stats);status.Text="Kayıt ve CSV analizi tamamlandı";if(before!=null&&after!=null)Compare();}catch(Exception ex){status.Text="Başarısız";output.Text="Kayıt veya CSV analizi başarısız: "+ex.Message;}}
 /// <summary>
 /// The file is parsed once without a group key. If it holds several streams and the parser throws
 /// CsvGroupChoiceException, the user picks one and the file is parsed again with that key.
 /// Cancelling the picker returns null, and errors from the second parse reach the caller.
 /// </summary>
 async Task<FrameStats?> ParseCsvInteractive(string path)
 {
  try{return await Task.Run(()=>Engine.ParseCsv(path));}
  catch(CsvGroupChoiceException choice){
   using Form picker=new(){Text="Analiz edilecek süreç ve swap chain",Width=700,Height=180,StartPosition=FormStartPosition.CenterParent};
   ComboBox list=new(){Dock=DockStyle.Top,DropDownStyle=ComboBoxStyle.DropDownList};foreach(var item in choice.Groups)list.Items.Add(item);
   Button ok=new(){Text="Seçili akışı analiz et",Dock=DockStyle.Bottom,DialogResult=DialogResult.OK};
   picker.Controls.Add(list);picker.Controls.Add(ok);picker.AcceptButton=ok;TechnicalLanguage.Apply(picker);
   if(picker.ShowDialog(this)!=DialogResult.OK||list.SelectedItem is not CsvGroup selected)return null;
   return await Task.Run(()=>Engine.ParseCsv(path,selected.Key));
  }
 }
 /// <summary>
 /// Unlike StopCapture, this method stores the result in the stage named by isBefore without
 /// changing captureAsBefore, and it never compares automatically.
 /// </summary>
 async Task LoadCsv(bool isBefore){using OpenFileDialog dialog=new(){Filter="CSV dosyaları|*.csv"};if(dialog.ShowDialog()!=DialogResult.OK)
  {status.Text="İptal edildi";return;} try{status.Text="CSV analiz ediliyor";var stats=await ParseCsvInteractive(dialog.FileName);if(stats is null){status.Text="İptal edildi";return;}if(isBefore)before=stats;else after=stats;
   // The appended note defines 1% low as 1000 divided by the average frametime of the slowest 1%
   // of frames. For example, 25 ms gives 40 FPS.
   output.Text=FormatStats(isBefore?"ÖNCE":"SONRA",stats)+"\r\n1% low = 1000 / en yavaş %1 karenin ortalama frametime değeri. Süre, geçerli frametime değerlerinin toplamıdır.";
   status.Text="CSV okundu";}catch(Exception ex){status.Text="Başarısız";output.Text=ex.Message;}}
 static string FormatStats(string label,FrameStats s)=>$"{label}\r\nAkış: {s.Group}\r\nKare: {s.Samples}; atılan geçersiz: {s.Rejected}; süre (yalnızca geçerli frametime toplamı): {s.DurationSeconds} sn\r\nOrtalama FPS: {s.AverageFps}; 1% low: {s.LowOnePercent}\r\nFrametime p50/p95/p99: {s.P50Ms}/{s.P95Ms}/{s.P99Ms} ms; standart sapma: {s.StdDevMs} ms\r\n50 ms üzeri kare: {s.FramesOver50Ms} (sabit eşik göstergesi)\r\nUyarı: Dropped kareler ayrıca filtrelenmez; değer görüntülenen FPS ile farklı olabilir.\r\nDosya: {s.Path}\r\n";
 /// <summary>
 /// A comparison needs both stages. If the report cannot be written, the error is appended to the
 /// shown text and the status is set to failed.
 /// </summary>
 void Compare(){if(before==null||after==null){status.Text="Atlandı: önce ve sonra CSV seçin.";return;}var text=FormatStats("ÖNCE",before)+"\r\n"+FormatStats("SONRA",after)+"\r\nDoğrudan karşılaştırılamaz: oyun, sahne, çözünürlük, grafik ve güç koşulları doğrulanmadı. PresentMon yakalaması kullanılmışsa kayıt dosyalarının aynı koşullarda alındığını kullanıcı doğrulamalıdır.";try{var path=Engine.Report("FPS ve frametime",text);output.Text=text+"\r\nRapor: "+path;status.Text="Rapor oluşturuldu";}catch(Exception ex){output.Text=text+"\r\nRapor oluşturulamadı: "+ex.Message;status.Text="Başarısız";}}
 /// <summary>
 /// Buttons are added to the flow panel in call order, which sets their on-screen order. The label
 /// shown is passed through TechnicalLanguage.Text.
 /// </summary>
 void Btn(string text,EventHandler click){var button=new Button{Text=TechnicalLanguage.Text(text),AutoSize=true,Height=36,Margin=new(4)};button.Click+=click;buttons.Controls.Add(button);}
}
