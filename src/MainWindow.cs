/*
 * Main window of the flashing tool: it builds a Flash page and a Pinouts page, lets the user pick
 * a serial port, and drives BootClient and FlashService to connect, read and write. Blocking work
 * runs on Task.Run, and progress comes back through Progress, which hands it to the UI thread. The
 * client field holds the open session between calls. SetBusy enables Read and Write only while
 * that session reports Connected. Connect and read get a CancellationTokenSource that Cancel or
 * closing the window can trigger; writes get none, and closing is refused until they finish.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Xt660 {
 public sealed class MainWindow:Form {
  readonly Library library;
  readonly ComboBox ports;
  readonly Button connect, refresh, read, write, cancel;
  readonly ModernButton flashNav;
  readonly ModernButton pinoutsNav;
  readonly ModernButton themeToggle;
  readonly Control flashPage,pinoutPage;readonly Panel content;
  readonly Label status,identity;
  readonly ThinProgress progress;
  readonly RichTextBox report;
  /// <summary>
  /// client stays set from a successful Connect until Disconnect; cancellation exists only during a
  /// connect or read; writing is true only while busy with a write, and FormClosing uses it to
  /// choose between cancelling and refusing.
  /// </summary>
  BootClient client; CancellationTokenSource cancellation; bool busy, writing;
  /// <summary>
  /// Automatic pre-write backups go here, under the user's local application data; it is passed to
  /// FlashService.Write.
  /// </summary>
  string backupDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"XT660","Backups");
  public MainWindow(Library lib){library=lib;
   Theme.LoadPreference();
   ShowIcon=false;
   Text="XT660 · ECU Flash Tool";AutoScaleDimensions=new SizeF(96,96);AutoScaleMode=AutoScaleMode.Dpi;Font=Theme.Body(10.5f);FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;ClientSize=new Size(1000,720);StartPosition=FormStartPosition.CenterScreen;
   // Rows from top: 78 px header with theme toggle, 44 px page tabs, the content panel taking the
   // remaining height, and a 30 px footer.
   var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(28,18,28,18),ColumnCount=1,RowCount=4};root.RowStyles.Add(new RowStyle(SizeType.Absolute,78));root.RowStyles.Add(new RowStyle(SizeType.Absolute,44));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,30));
   var top=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=new Padding(0)};top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120));top.Controls.Add(new BrandHeader{Dock=DockStyle.Fill,Margin=new Padding(0)});themeToggle=new ModernButton{Width=116,Height=34,Anchor=AnchorStyles.Top|AnchorStyles.Right,Margin=new Padding(0,15,0,0)};top.Controls.Add(themeToggle);root.Controls.Add(top);
   var tabs=new FlowLayoutPanel{Dock=DockStyle.Fill,Margin=new Padding(0),WrapContents=false};flashNav=new ModernButton{Text="Flash",Navigation=true,Width=104,Height=40,Margin=new Padding(0)};pinoutsNav=new ModernButton{Text="Pinouts",Navigation=true,Width=104,Height=40,Margin=new Padding(0)};tabs.Controls.Add(flashNav);tabs.Controls.Add(pinoutsNav);root.Controls.Add(tabs);
   content=new Panel{Dock=DockStyle.Fill,Margin=new Padding(0)};root.Controls.Add(content);
   // Rows match the add order below: 65 connection, 29 identity, 96 action cards, 34 status, 6
   // progress bar, 31 activity label, and the report fills the rest.
   var page=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(0,18,0,0),ColumnCount=1,RowCount=7,Margin=new Padding(0),AccessibleName="Flash page"};foreach(var h in new[]{65,29,96,34,6,31})page.RowStyles.Add(new RowStyle(SizeType.Absolute,h));page.RowStyles.Add(new RowStyle(SizeType.Percent,100));
   // Button returns its ModernButton typed as Button, so the cast is needed to set Primary.
   var connection=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=2,Margin=new Padding(0)};connection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));connection.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,104));connection.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120));connection.RowStyles.Add(new RowStyle(SizeType.Absolute,23));connection.RowStyles.Add(new RowStyle(SizeType.Percent,100));connection.Controls.Add(Theme.Label("SERIAL CONNECTION",9,Theme.Muted),0,0);ports=new ModernCombo{Dock=DockStyle.Fill,Margin=new Padding(0,0,16,0),AccessibleName="COM port"};refresh=Button("Refresh",92);connect=Button("Connect",116);((ModernButton)connect).Primary=true;connection.Controls.Add(ports,0,1);connection.Controls.Add(refresh,1,1);connection.Controls.Add(connect,2,1);
   page.Controls.Add(connection);identity=Theme.Label("NOT CONNECTED",9,Theme.Muted);identity.Dock=DockStyle.Fill;page.Controls.Add(identity);
   var actions=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Margin=new Padding(0)};actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));read=new ModernButton{Text="READ ECU",Subtitle="Save a verified backup",ActionCard=true,Dock=DockStyle.Fill,Margin=new Padding(0,0,8,10)};write=new ModernButton{Text="WRITE ECU",Subtitle="Load BIN · automatic checksum",ActionCard=true,Dock=DockStyle.Fill,Margin=new Padding(8,0,0,10)};actions.Controls.Add(read);actions.Controls.Add(write);page.Controls.Add(actions);
   status=Theme.Label("Connect a USB KKL cable to begin.",10.5f,Theme.Ink);status.Dock=DockStyle.Fill;status.AutoEllipsis=true;status.Padding=new Padding(0,4,0,0);page.Controls.Add(status);
   progress=new ThinProgress{Dock=DockStyle.Fill,Margin=new Padding(0,0,0,3)};page.Controls.Add(progress);
   var log=Theme.Label("ACTIVITY",9,Theme.Muted);log.Padding=new Padding(0,10,0,0);page.Controls.Add(log);
   report=new RichTextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,BorderStyle=BorderStyle.None,ScrollBars=RichTextBoxScrollBars.Vertical,DetectUrls=false,Tag="log",Font=Theme.Body(10.5f),Margin=new Padding(0,4,0,8),Text="Read saves a checked backup. Write validates your BIN and corrects its checksum."};page.Controls.Add(report);
   // Both pages share the content panel; ShowPage switches which one is visible.
   flashPage=page;pinoutPage=new PinoutPage{Dock=DockStyle.Fill,Visible=false};content.Controls.Add(flashPage);content.Controls.Add(pinoutPage);
   var foot=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=new Padding(0)};foot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));foot.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,84));
   var policy=Theme.Label("9600 baud  /  AUTO CHECKSUM  /  BENCH VALIDATION PENDING",8.5f,Theme.Muted);policy.Margin=new Padding(0,9,0,0);foot.Controls.Add(policy);
   cancel=Button("Cancel",80);cancel.Height=28;cancel.Visible=false;foot.Controls.Add(cancel);root.Controls.Add(foot);Controls.Add(root);
   // Navigation buttons only toggle page visibility; neither page is rebuilt.
   Shown+=(s,e)=>Theme.Chrome(this);flashNav.Click+=(s,e)=>ShowPage(false);pinoutsNav.Click+=(s,e)=>ShowPage(true);
   themeToggle.Click+=(s,e)=>{Theme.SetDark(!Theme.IsDark,true);ApplyTheme();};
   refresh.Click+=(s,e)=>RefreshPorts();connect.Click+=async(s,e)=>await Connect();read.Click+=async(s,e)=>await ReadEcu();write.Click+=async(s,e)=>await WriteEcu();cancel.Click+=(s,e)=>{if(cancellation!=null)cancellation.Cancel();};
   // While busy, the close is always refused: a connect or read is cancelled instead, and a write
   // only gets a notice, so the user must close again once the operation ends. The last calls set
   // the starting state: ports listed, controls idle, Flash page shown, theme applied.
   FormClosing+=(s,e)=>{if(busy){e.Cancel=true;if(!writing&&cancellation!=null)cancellation.Cancel();else Prompt.Show(this,"Wait for writing and verification to finish. Keep ECU power connected.","Write in progress",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}Disconnect();};RefreshPorts();SetBusy(false,false);ShowPage(false);ApplyTheme();
  }
  void ShowPage(bool pins){
   // Layout is suspended so both visibility changes settle in one pass.
   content.SuspendLayout();
   flashPage.Visible=!pins;
   pinoutPage.Visible=pins;
   (pins?pinoutPage:flashPage).BringToFront();
   content.ResumeLayout();
   // The nav buttons are repainted explicitly so their new Selected state shows at once.
   flashNav.Selected=!pins;pinoutsNav.Selected=pins;
   flashNav.Invalidate();pinoutsNav.Invalidate();
  }
  /// <summary>
  /// The toggle's text names the mode a click switches to, not the current one.
  /// </summary>
  void ApplyTheme(){Theme.Apply(this);themeToggle.Text=Theme.IsDark?"Light mode":"Dark mode";}
  static Button Button(string text,int width){return new ModernButton{Text=text,Width=width,Height=34,Margin=new Padding(0,0,8,0)};}
  /// <summary>
  /// The previous selection is kept if that port still exists; otherwise IndexOf gives -1 and
  /// Math.Max picks the first port. Example: COM4 was selected and only COM3 and COM5 remain, so
  /// COM3 is chosen. Connect is enabled only when at least one port is listed.
  /// </summary>
  void RefreshPorts(){var selected=ports.SelectedItem as string;ports.Items.Clear();ports.Items.AddRange(SerialPort.GetPortNames().OrderBy(p=>p).Cast<object>().ToArray());if(ports.Items.Count>0)ports.SelectedIndex=Math.Max(0,ports.Items.IndexOf(selected??""));connect.Enabled=ports.Items.Count>0;}
  /// <summary>
  /// Port choice and Refresh stay locked while a client exists, so the port cannot change under an
  /// open session. Connect stays enabled when a client exists because it then acts as Disconnect.
  /// Cancel is shown only for non-write operations.
  /// </summary>
  void SetBusy(bool value,bool writeOperation){busy=value;writing=value&&writeOperation;ports.Enabled=refresh.Enabled=!value&&client==null;connect.Enabled=!value&&(client!=null||ports.Items.Count>0);read.Enabled=write.Enabled=!value&&client!=null&&client.Connected;cancel.Visible=value&&!writeOperation;pinoutsNav.Enabled=!value;}
  /// <summary>
  /// Called from worker threads, so it re-posts itself to the UI thread with BeginInvoke. The
  /// percent is clamped to 0–100, so 120 shows as 100 and -5 as 0.
  /// </summary>
  void Progress(FlashProgress update){if(IsDisposed)return;if(InvokeRequired){BeginInvoke(new Action<FlashProgress>(Progress),update);return;}status.Text=update.Message;progress.Value=Math.Max(0,Math.Min(100,update.Percent));}
  void Disconnect(){if(client!=null){client.Dispose();client=null;}connect.Text="Connect";identity.Text="Not connected";}
  /// <summary>
  /// Any failure drops the session, so the user must reconnect. When a service is given, the report
  /// adds the backup path and, if programming began, the recovery warning. Cancellation only
  /// updates the status text; other errors also raise a dialog.
  /// </summary>
  void Error(Exception ex,FlashService service=null){Disconnect();status.Text=ex is OperationCanceledException?"Cancelled":"Stopped — operation not completed";report.Text=ex.Message;if(service!=null&&service.BackupPath!=null)report.Text+="\r\n\r\nBackup saved: "+service.BackupPath;if(service!=null&&service.ProgrammingStarted)report.Text+="\r\n\r\nWriting started but completion was not verified. Keep power connected; do not start the engine. Use the saved backup for recovery.";if(!(ex is OperationCanceledException))Prompt.Show(this,report.Text,"XT660",MessageBoxButtons.OK,MessageBoxIcon.Error);}
  /// <summary>
  /// Connect doubles as Disconnect when a client already exists. Otherwise the user confirms ECU
  /// power is off, the client is created on the chosen port, and only then is power switched on.
  /// </summary>
  async Task Connect(){if(client!=null){Disconnect();SetBusy(false,false);status.Text="Disconnected. Cycle ECU power before normal use.";return;}if(ports.SelectedItem==null)return;if(Prompt.Show(this,"Connect the bench wiring shown in Pinouts. Engine off.\r\n\r\nSwitch ECU power OFF, then click OK.","Connect ECU",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return;SetBusy(true,false);cancellation=new CancellationTokenSource();try{client=new BootClient(new ComPort((string)ports.SelectedItem));
    if(Prompt.Show(this,"Switch ECU power ON, then click OK immediately.","ECU power",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK){Disconnect();return;}
    // After the handshake, three bytes are read back from 0xF800 and compared with the library's
    // known boot bytes; a mismatch still leaves the session connected but marks the boot version
    // as unrecognised.
    Progress(new FlashProgress("Establishing boot session…",0));byte[] boot=library.KnownBoot();bool ok=await Task.Run(()=>{client.Connect(boot,cancellation.Token);var again=client.Read(0xF800,3,cancellation.Token);return again.SequenceEqual(boot);});
    identity.Text=ok?"XT660 boot connected · "+ports.SelectedItem:"Boot connected · unrecognised boot version";connect.Text="Disconnect";status.Text="Connected — ready to read";progress.Value=0;report.Text=ok?"Read ECU saves two matching reads.\r\nWrite ECU loads a BIN, checks its layout and corrects the checksum.\r\n\r\nA verified backup is saved automatically before writing.":"Reading is available. Writing will be blocked because this boot version is not in the reviewed dataset.";
   }catch(Exception ex){Error(ex);}finally{SetBusy(false,false);cancellation.Dispose();cancellation=null;}}
  /// <summary>
  /// The save dialog suggests a timestamped name. A chosen path that resolves, case-insensitively,
  /// to any bundled reference BIN is refused, so a backup can never overwrite one.
  /// </summary>
  async Task ReadEcu(){using(var dialog=new SaveFileDialog{Filter="BIN files (*.bin)|*.bin",FileName="XT660-backup-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".bin",OverwritePrompt=true}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;if(library.References.Any(r=>string.Equals(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,r.Definition.bin_file)),Path.GetFullPath(dialog.FileName),StringComparison.OrdinalIgnoreCase))){Prompt.Show(this,"Choose a new backup filename outside the bundled BINs.","Save backup");return;}SetBusy(true,false);cancellation=new CancellationTokenSource();
   // The report shows the sum as four hex digits and marks it valid only when it equals 0xAA55, the
   // value the write path corrects to; a failing sum is reported, not altered.
   try{var service=new FlashService(library,client,Progress);var bytes=await Task.Run(()=>service.ReadVerified(cancellation.Token));SaveBackup(bytes,dialog.FileName);string sum="0x"+Library.Sum(bytes).ToString("X4");status.Text="Backup saved — both reads match";progress.Value=100;report.Text=dialog.FileName+"\r\n\r\n59,392 bytes · CPU 1800–FFFF\r\nChecksum: "+sum+(Library.Sum(bytes)==0xAA55?" — valid":" — does not pass; original bytes preserved")+"\r\nSHA-256: "+Library.Hash(bytes)+"\r\n\r\nKeep this backup before making any changes.";
   }catch(Exception ex){Error(ex);}finally{SetBusy(false,false);cancellation.Dispose();cancellation=null;}}}
  /// <summary>
  /// The data goes first to a uniquely named sibling temp file, created with CreateNew and flushed
  /// to disk. It is read back and compared before it replaces or becomes the target, so a failed
  /// write or mismatch never touches an existing file at path. The finally block removes the temp
  /// file whenever the move did not happen.
  /// </summary>
  static void SaveBackup(byte[] bytes,string path){string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}if(!File.ReadAllBytes(temp).SequenceEqual(bytes))throw new IOException("Saved backup verification failed.");if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
  async Task WriteEcu(){string input=null;byte[] bytes;
   // Reading and PrepareWrite both sit in one try, so an unreadable file and a BIN that fails the
   // layout checks end the same way: a "BIN check failed" dialog, with no connection state
   // changed.
   using(var dialog=new OpenFileDialog{Filter="BIN files (*.bin)|*.bin|All files (*.*)|*.*",InitialDirectory=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"bins"),Title="Choose BIN to write"}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;input=dialog.FileName;try{bytes=File.ReadAllBytes(input);library.PrepareWrite(bytes);}catch(Exception ex){Prompt.Show(this,ex.Message,"BIN check failed",MessageBoxButtons.OK,MessageBoxIcon.Error);return;}}
   // The summary is based on the sum of bytes after PrepareWrite has run. The confirm dialog
   // defaults to Cancel. The write is passed no cancellation token and runs with writing set. The
   // service is created before the try so Error can report its backup path and whether programming
   // started.
   string summary=Library.Sum(bytes)==0xAA55?"Checksum valid — 0xAA55":"Checksum will be corrected automatically to 0xAA55";if(Prompt.Show(this,Path.GetFileName(input)+"\r\n"+library.IdentifyApplication(bytes).Definition.label+" · "+summary+"\r\n\r\nAlways keep a backup. The tool will save and verify one before writing.\r\nThe connected ECU must match this BIN. Its boot block is preserved.\r\n\r\nKeep power and USB connected until readback verification completes.\r\n\r\nWrite this BIN?","Confirm write",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.OK)return;SetBusy(true,true);var service=new FlashService(library,client,Progress);try{await Task.Run(()=>service.Write(bytes,backupDirectory));status.Text="Write complete — readback and checksum verified";progress.Value=100;report.Text="Backup: "+service.BackupPath+"\r\n\r\nApplication readback matches the prepared BIN byte-for-byte.\r\nStartup checksum: 0xAA55. ECU boot unchanged.\r\n\r\nDisconnect and cycle ECU power before normal use.";}catch(Exception ex){Error(ex,service);}finally{SetBusy(false,false);}}
  /// <summary>
  /// Counts positions whose bytes differ, once lengths are equal. Example: {1,2,3} against {1,0,3}
  /// gives "1 bytes differ."; different lengths return early without comparing.
  /// </summary>
  public static string Compare(byte[] a,byte[] b){if(a.Length!=b.Length)return "Files have different lengths; not equal.";int d=a.Select((v,i)=>v==b[i]?0:1).Sum();return d==0?"Files match byte-for-byte.":d+" bytes differ.";}
 }
}
