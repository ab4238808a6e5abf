/*
 * Builds a read-only preview of which files a backup job would select, plus plain data classes for
 * transfers, uploads and source bindings. SelectionPreview works on a clone of the job and, when
 * shown, scans it on a thread-pool thread through BackupSelection.Read, feeding each entry into a
 * SelectionPreviewResult that counts every entry but keeps only the first rows. Progress and the
 * final result reach the UI thread through OnUI, and FillRows filters the kept rows by the chosen
 * category and search text. Each scan polls its own ScanRun flag for cancellation. UploadHealth
 * tracks byte progress of an upload to judge when it has stalled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace SelnoLia
{
    internal sealed class SelectionPreviewResult
    {
        /// <summary>
        /// The limit applies only to kept rows; when Seen exceeds Rows.Count the form reports that
        /// the list was cut while the totals cover the whole pass.
        /// </summary>
        public const int RowLimit=5000;
        public readonly List<SelectionEntry> Rows=new List<SelectionEntry>();
        public long Selected, Excluded, SkippedDirectories, Errors, Bytes, Seen;
        public bool Cancelled;
        public string Failure="";
        /// <summary>
        /// Error wins over every other state, then selected, then directory, else excluded.
        /// Example: a selected 2048-byte file adds 1 to Selected and 2048 to Bytes; a selected
        /// entry with no length adds 0 bytes; an unselected directory adds only to
        /// SkippedDirectories.
        /// </summary>
        public void Add(SelectionEntry e)
        {
            Seen++;
            if(Rows.Count<RowLimit)Rows.Add(e);
            if(e.Error)Errors++;
            else if(e.Selected){Selected++;Bytes+=e.Length??0;}
            else if(e.Directory)SkippedDirectories++;
            else Excluded++;
        }
        public string Summary { get {
            return Selected.ToString("N0")+" souborů k záloze · "+Ui.Size(Bytes)+" · "+Excluded.ToString("N0")+" vynecháno · "+
                SkippedDirectories.ToString("N0")+" neprocházených složek · "+Errors+" chyb";
        } }
    }

    internal sealed class SelectionPreview : Form
    {
        /// <summary>
        /// One instance per scan; the worker captures its own instance, and CancelScan sets the
        /// flag on the one stored in run.
        /// </summary>
        sealed class ScanRun { public volatile bool Cancelled; }
        readonly BackupJob job;
        readonly Label summary=new Label{AutoSize=true, Margin=new Padding(0,8,0,8)}, note=new Label{AutoSize=true, Margin=new Padding(0,4,0,6)};
        readonly ComboBox show=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList, Width=200};
        readonly TextBox search=new TextBox{Width=230, AccessibleName="Hledat v načtených cestách"};
        readonly DataGridView files;
        readonly Button refresh, stop;
        ScanRun run;
        bool scanning;
        internal SelectionPreviewResult Result;
        internal bool Scanning { get { return scanning; } }
        public SelectionPreview(BackupJob input)
        {
            job=Json.Clone(input); Text="Zkouška výběru souborů · talnorex•cloud"; Size=new Size(1000,710); MinimumSize=new Size(800,580); StartPosition=FormStartPosition.CenterParent;
            Font=new Font("Segoe UI",10f); BackColor=Color.FromArgb(245,248,240); ForeColor=Ui.Ink; Icon=Ui.Logo;
            var layout=new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(22), ColumnCount=1, RowCount=6 };
            // Row 4, the grid, takes all remaining height while the other rows size to their
            // content.
            for(int i=0;i<6;i++)layout.RowStyles.Add(new RowStyle(i==4?SizeType.Percent:SizeType.AutoSize,i==4?100:0)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            Controls.Add(layout);
            layout.Controls.Add(new Label{Text="Co se bude zálohovat",Font=new Font(Font.FontFamily,19,FontStyle.Bold),AutoSize=true},0,0);
            var criteria=new TextBox{Multiline=true,ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=BackColor,ForeColor=ForeColor,Height=70,Dock=DockStyle.Top,ScrollBars=ScrollBars.Vertical,
                Text="Zdroj: "+job.Source+"\r\nZahrnout: "+job.Include+"   |   Vynechat: "+job.Exclude+"\r\n"+(job.Folder?(job.Recursive?"Včetně podsložek":"Bez podsložek"):"Jeden soubor")+" · Zkouška pouze čte seznam a metadata, nic neodesílá."};
            layout.Controls.Add(criteria,0,1);
            var result=new FlowLayoutPanel { AutoSize=true, Dock=DockStyle.Top, FlowDirection=FlowDirection.TopDown, WrapContents=false };
            result.Controls.Add(summary); result.Controls.Add(note); layout.Controls.Add(result,0,2);
            var controls=new FlowLayoutPanel { AutoSize=true, Dock=DockStyle.Top, WrapContents=true };
            controls.Controls.Add(new Label{Text="Zobrazit", AutoSize=true, Margin=new Padding(0,7,8,0)});
            show.Items.AddRange(new object[]{"Všechny výsledky","K záloze","Vynechané","Chyby"}); show.SelectedIndex=0; controls.Controls.Add(show);
            controls.Controls.Add(new Label{Text="Hledat cestu", AutoSize=true, Margin=new Padding(12,7,8,0)}); controls.Controls.Add(search);
            layout.Controls.Add(controls,0,3);
            files=Ui.Grid(new[]{"Výběr","Relativní cesta","Velikost","Změněno","Důvod"}); files.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill; files.Columns[0].FillWeight=60; files.Columns[1].FillWeight=170; files.Columns[2].FillWeight=60; files.Columns[3].FillWeight=100; files.Columns[4].FillWeight=180; layout.Controls.Add(files,0,4);
            var actions=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top,Margin=new Padding(0,12,0,0)};
            // The close button is CancelButton, so Esc also closes the form.
            refresh=Ui.Button("Načíst znovu",StartScan); stop=Ui.Button("Zastavit načítání",CancelScan); var close=Ui.Button("Zpět k filtrům",Close); actions.Controls.AddRange(new Control[]{refresh,stop,close}); layout.Controls.Add(actions,0,5); CancelButton=close;
            // Scanning starts when the form is first shown, and closing it cancels a running scan.
            show.SelectedIndexChanged+=(s,e)=>FillRows(); search.TextChanged+=(s,e)=>FillRows(); Shown+=(s,e)=>StartScan(); FormClosing+=(s,e)=>CancelScan();
            summary.Text="Připraveno k načtení"; note.Text="Výběr se počítá z aktuálních neuložených filtrů."; stop.Enabled=false;
            // Caps label width, never below 300, so long texts wrap inside the layout.
            layout.SizeChanged+=(s,e)=>{summary.MaximumSize=note.MaximumSize=new Size(Math.Max(300,layout.ClientSize.Width-layout.Padding.Horizontal-12),0);};
        }
        internal void StartScan()
        {
            // Reading Handle creates the window handle before the worker starts, so OnUI's
            // IsHandleCreated check can pass when the worker reports back.
            var owner=Handle;
            // The Scanning guard keeps a second scan from starting while one runs.
            if(Scanning)return; scanning=true; Result=null; files.Rows.Clear(); summary.Text="Načítám soubory…"; note.Text="Můžete načítání zastavit. Běžící zálohy se tím nemění."; refresh.Enabled=false; stop.Enabled=true;
            var scan=new ScanRun(); run=scan;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                var result=new SelectionPreviewResult(); DateTime report=DateTime.UtcNow;
                // Progress is posted at most every 250 ms, and the text is built on the worker so
                // the UI delegate shows a fixed snapshot instead of counters that keep changing.
                try { BackupSelection.Read(job,delegate(SelectionEntry entry){
                    result.Add(entry); if((DateTime.UtcNow-report).TotalMilliseconds>=250){string progress="Načítám… "+result.Seen.ToString("N0")+" položek · "+result.Selected.ToString("N0")+" k záloze"; OnUI(delegate{summary.Text=progress;});report=DateTime.UtcNow;}
                },delegate{return scan.Cancelled;}); }
                catch(OperationCanceledException){result.Cancelled=true;}
                catch(Exception e){result.Failure=e.Message;result.Errors++;}
                // Cancelled is set if Read threw OperationCanceledException or the flag was set,
                // since Read may also return normally after a cancel. Buttons and scanning are
                // reset only here.
                OnUI(()=>{Result=result;Result.Cancelled=Result.Cancelled||scan.Cancelled;summary.Text=(Result.Cancelled?"Zastaveno – neúplný výpis. ":Result.Errors>0?"Výpis obsahuje chyby. ":"Načteno. ")+Result.Summary;note.Text=(Result.Failure.Length>0?Result.Failure+"\r\n":"")+(Result.Seen>Result.Rows.Count?"Zobrazeno prvních "+SelectionPreviewResult.RowLimit.ToString("N0")+" položek; součty jsou za celý průchod. ":"")+"Seznam ukazuje rozsah výběru, ne pouze nové změny. Neověřuje čitelnost obsahu ani doručení do cloudu."; FillRows(); refresh.Enabled=true;stop.Enabled=false;scanning=false;});
            });
        }
        /// <summary>
        /// Returns false when the form cannot take the call; BeginInvoke only queues the action,
        /// which is skipped if the form is disposed before it runs, and an
        /// InvalidOperationException from BeginInvoke also yields false.
        /// </summary>
        bool OnUI(Action action)
        {
            if(IsDisposed||Disposing||!IsHandleCreated)return false;
            if(InvokeRequired){
                try{BeginInvoke((MethodInvoker)delegate{if(!IsDisposed&&!Disposing)action();});}
                catch(InvalidOperationException){return false;}
            }
            else action();
            return true;
        }
        /// <summary>
        /// Only sets the flag; the worker sees it through the delegate passed to Read, and the
        /// buttons come back when the completion update runs.
        /// </summary>
        internal void CancelScan() { if(run!=null && Scanning){run.Cancelled=true;stop.Enabled=false;} }
        /// <summary>
        /// Filter index 0 shows all, 1 selected, 2 unselected entries without error, 3 errors;
        /// search is a case-insensitive substring match on the relative path and covers only the
        /// kept rows.
        /// </summary>
        void FillRows()
        {
            files.Rows.Clear(); if(Result==null)return; string term=search.Text.Trim();
            foreach(var e in Result.Rows.Where(e=>(show.SelectedIndex==0||(show.SelectedIndex==1&&e.Selected)||(show.SelectedIndex==2&&!e.Selected&&!e.Error)||(show.SelectedIndex==3&&e.Error))&&(term.Length==0||e.Relative.IndexOf(term,StringComparison.OrdinalIgnoreCase)>=0))){
                int i=files.Rows.Add(e.Error?"Chyba":e.Selected?"K záloze":"Vynecháno",e.Relative,e.Length.HasValue?Ui.Size(e.Length.Value):"—",e.Modified.HasValue?e.Modified.Value.ToLocalTime().ToString("d.M.yyyy HH:mm:ss"):"—",e.Reason);
                files.Rows[i].DefaultCellStyle.ForeColor=e.Error?Color.FromArgb(164,52,41):e.Selected?Ui.Ink:Color.FromArgb(104,117,109);
            }
        }
        /// <summary>
        /// Disposing the form also cancels any scan still running.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing)CancelScan(); base.Dispose(disposing);}
    }

    public sealed class ServiceItem
    {
        public string soloKey,id,fileId,name,kind,direction,state,phase,target,origin,device,clientId,parent,accountId,fingerprint;
        public long? rate;
        public long total,done;
        public bool measured;
        public double updated,created;
    }
    public sealed class RecoveryRequest { public long revision; public double requestedAt; }
    public sealed class ServiceSnapshot
    {
        public List<ServiceItem> items=new List<ServiceItem>(); public TransferEstimate summary; public double generatedAt; public TransferPolicyState policy; public RecoveryRequest recovery;
    }

    internal sealed class UploadHealth
    {
        internal CloudClient Api;
        /// <summary>
        /// Done starts at -1 so the first Progress call, even with 0, counts as progress and resets
        /// ProgressUtc.
        /// </summary>
        internal long Done=-1;
        internal DateTime ProgressUtc=DateTime.UtcNow;
        internal bool Aborting;
        internal void Progress(long done)
        {
            if(done!=Done){Done=done;ProgressUtc=DateTime.UtcNow;}
        }
        internal bool Stalled(DateTime now,int timeout)
        {
            // Stalled after no progress for longer than timeout plus 30 s, never under 5 minutes,
            // and never while aborting. Example: timeout 100000 ms gives max(300000, 130000) =
            // 300000; timeout 600000 gives 630000.
            return !Aborting && (now-ProgressUtc).TotalMilliseconds>Math.Max(300000L,timeout+30000L);
        }
    }
    public sealed class UploadCursor { public int Schema=1; public List<string> Files=new List<string>(); }
    public sealed class SourceBinding { public string FileId,TargetId,Source,Fingerprint; public long Size; }
    public sealed class SourceBindings { public int Schema=1; public List<SourceBinding> Items=new List<SourceBinding>(); }
}
