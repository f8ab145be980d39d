/*
 * Installs a USB serial driver for one connected board from data embedded in the executable, then
 * names and probes its COM port. Main parses switches, opens a log file under
 * LocalApplicationData, and runs one operation: license preview, payload verification, a preflight
 * check, or a full install. The install path shows the license form (License), relaunches itself
 * elevated when not an administrator, extracts and hash-checks the embedded archive
 * (ExtractPayload), and hands staging, binding and naming to LocalVcpBinding. The static log path
 * is set at the start of Main and must be set before Log is called. Any exception ends in one
 * handler that logs it and returns 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
public static class Program {
 /// <summary>
 /// SHA-256 digests in the uppercase, hyphen-free hex that Hash produces, compared by exact string
 /// equality. InfHash covers the single extracted INF and its staged copy, and PayloadHash covers
 /// the whole embedded archive.
 /// </summary>
 const string InfHash="9B4DDF8F4A513D3D32D7A6A6922D445CFF17EA41D952E591F93B74D17B94D18A";
 const string PayloadHash="C3E68E0314199F17CFDFECB1C041BD8A10D3623CCB8B037FF1D1576B51833BE5";
 const string Product="FiberLink Aero GROUND";
 /// <summary>
 /// Path of the current run's log file. It stays null until Main assigns it, so a Log call made
 /// earlier would fail.
 /// </summary>
 static string log;
 static void Log(string s){File.AppendAllText(log,s+Environment.NewLine);}
 /// <summary>
 /// BitConverter gives text such as "9B-4D-..."; removing the hyphens yields a 64-character string
 /// in the same format as the constants.
 /// </summary>
 static string Hash(byte[] bytes){using(SHA256 c=SHA256.Create()){return BitConverter.ToString(c.ComputeHash(bytes)).Replace("-","");}}
 static string HashFile(string path){return Hash(File.ReadAllBytes(path));}
 /// <summary>
 /// Reads a manifest resource fully into memory. A missing name throws, and Main's handler reports
 /// that as a setup error.
 /// </summary>
 static byte[] Resource(string name){using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)){if(s==null)throw new Exception("Missing installer resource: "+name);using(MemoryStream m=new MemoryStream()){s.CopyTo(m);return m.ToArray();}}}
 /// <summary>
 /// Shows the modal license dialog. The icon is cloned from a temporary Icon so that the stream and
 /// the original can be disposed right away.
 /// </summary>
 static bool License(){Application.EnableVisualStyles();using(Form f=new Form()){f.Text="FiberLink Aero GROUND Setup";f.ClientSize=new Size(740,600);f.MinimumSize=new Size(700,560);using(MemoryStream ico=new MemoryStream(Resource("LanteVioIcon"))){using(Icon i=new Icon(ico))f.Icon=(Icon)i.Clone();}
// Five rows: fixed rows for the logo and prompt, the license text taking all remaining height,
// then fixed rows for the checkbox and buttons.
f.StartPosition=FormStartPosition.CenterScreen;f.Font=new Font("Segoe UI",10F);f.AutoScaleMode=AutoScaleMode.Dpi;TableLayoutPanel root=new TableLayoutPanel();root.Dock=DockStyle.Fill;root.Padding=new Padding(20);root.ColumnCount=1;root.RowCount=5;root.RowStyles.Add(new RowStyle(SizeType.Absolute,82));root.RowStyles.Add(new RowStyle(SizeType.Absolute,38));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));root.RowStyles.Add(new RowStyle(SizeType.Absolute,44));
// The decoded image is copied into a new Bitmap because Image.FromStream keeps depending on its
// stream, which is disposed immediately after.
PictureBox logo=new PictureBox();logo.AccessibleName="LanteVio logo";logo.Size=new Size(250,78);logo.Anchor=AnchorStyles.Left;logo.SizeMode=PictureBoxSizeMode.Zoom;logo.BackColor=Color.Transparent;logo.Margin=new Padding(0);using(MemoryStream logoSource=new MemoryStream(Resource("LanteVioLogo"))){using(Image logoImage=Image.FromStream(logoSource))logo.Image=new Bitmap(logoImage);}
Label p=new Label();p.Text="Connect your GROUND unit and close Ground Control before installing.";p.Dock=DockStyle.Fill;
// Trailing 0x1A characters, the old DOS end-of-file marker, are trimmed from the decoded text.
TextBox t=new TextBox();t.Multiline=true;t.ReadOnly=true;t.ScrollBars=ScrollBars.Vertical;t.Dock=DockStyle.Fill;t.Font=new Font("Segoe UI",9F);t.Text=Encoding.UTF8.GetString(Resource("SiliconLabsLicense")).TrimEnd('\u001a');
CheckBox agree=new CheckBox();agree.Text="I accept the Silicon Labs license terms for this internal evaluation.";agree.Dock=DockStyle.Fill;
// With right-to-left flow and Install added first, Install sits at the far right and Cancel to its
// left.
FlowLayoutPanel buttons=new FlowLayoutPanel();buttons.Dock=DockStyle.Fill;buttons.FlowDirection=FlowDirection.RightToLeft;
Button install=new Button();install.Text="Install";install.Width=120;install.Height=34;install.Enabled=false;install.DialogResult=DialogResult.OK;
Button cancel=new Button();cancel.Text="Cancel";cancel.Width=100;cancel.Height=34;cancel.DialogResult=DialogResult.Cancel;
// Install stays disabled until the box is ticked and follows every later change to it.
agree.CheckedChanged+=delegate{install.Enabled=agree.Checked;};
buttons.Controls.Add(install);buttons.Controls.Add(cancel);root.Controls.Add(logo,0,0);root.Controls.Add(p,0,1);root.Controls.Add(t,0,2);root.Controls.Add(agree,0,3);root.Controls.Add(buttons,0,4);f.Controls.Add(root);f.AcceptButton=install;f.CancelButton=cancel;
// Acceptance requires both the OK result and a ticked box. The bitmap and cloned icon created
// above are disposed before returning.
bool accepted=f.ShowDialog()==DialogResult.OK && agree.Checked;logo.Image.Dispose();f.Icon.Dispose();return accepted;}}
 /// <summary>
 /// Verifies the embedded archive, unpacks it into a fresh cache folder, and returns the path of
 /// its one expected INF. Every failure throws.
 /// </summary>
 static string ExtractPayload(){
  byte[] archive=Resource("SiliconLabsDriverZip");
  if(Hash(archive)!=PayloadHash)throw new Exception("Embedded driver archive integrity check failed.");
  // A new GUID on each call keeps repeated extractions apart, so CreateNew below never meets a
  // file left by an earlier run.
  string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LanteVio","FiberLink-Setup","DriverCache",Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(root);string fullRoot=Path.GetFullPath(root)+Path.DirectorySeparatorChar;
  // Each entry's resolved path must start with the root plus a trailing separator, so a name such
  // as "..\x" that leaves the folder throws. Names ending in a slash become directories. Other
  // entries are written with CreateNew, which fails if two entries resolve to the same file.
  using(ZipArchive zip=new ZipArchive(new MemoryStream(archive),ZipArchiveMode.Read))foreach(ZipArchiveEntry e in zip.Entries){string target=Path.GetFullPath(Path.Combine(root,e.FullName));if(!target.StartsWith(fullRoot,StringComparison.OrdinalIgnoreCase))throw new Exception("Invalid driver archive path.");if(e.FullName.EndsWith("/")||e.FullName.EndsWith("\\"))Directory.CreateDirectory(target);else{Directory.CreateDirectory(Path.GetDirectoryName(target));using(Stream s=e.Open())using(FileStream o=new FileStream(target,FileMode.CreateNew,FileAccess.Write))s.CopyTo(o);}}
  string[] candidates=Directory.GetFiles(root,"slabvcp.inf",SearchOption.AllDirectories);
  // Exactly one slabvcp.inf must exist anywhere in the tree, and it must match InfHash. Zero files
  // and several files both throw.
  if(candidates.Length!=1||HashFile(candidates[0])!=InfHash)throw new Exception("Embedded stock INF integrity check failed.");
  Log("Verified embedded archive SHA256: "+PayloadHash+"\r\nExtracted driver: "+candidates[0]);return candidates[0];}
 [STAThread] public static int Main(string[] args){
  // UI mode is on with no arguments, with --interactive, or with --license-preview.
  // --accept-license only skips the dialog and may be combined with --install.
  bool preview=Array.IndexOf(args,"--license-preview")>=0;bool verify=Array.IndexOf(args,"--verify-payload")>=0;bool check=Array.IndexOf(args,"--check")>=0;bool accepted=Array.IndexOf(args,"--accept-license")>=0;bool ui=args.Length==0||Array.IndexOf(args,"--interactive")>=0||preview;
  // The log is named by a millisecond timestamp, so separate runs, including the elevated
  // relaunch, normally get separate files.
  string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LanteVio","FiberLink-Setup","Logs");Directory.CreateDirectory(dir);log=Path.Combine(dir,DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+".log");
  // Any unrecognised switch throws. At most one of preview, verify, check and install may be
  // given; for example, --check --install throws.
  try{foreach(string a in args)if(a!="--install"&&a!="--accept-license"&&a!="--interactive"&&a!="--license-preview"&&a!="--verify-payload"&&a!="--check")throw new Exception("Unknown option: "+a);if((preview?1:0)+(verify?1:0)+(check?1:0)+(Array.IndexOf(args,"--install")>=0?1:0)>1)throw new Exception("Choose one operation.");
   // Preview returns 0 whatever the user chooses. It runs before the architecture check, so it
   // works on any machine.
   Log("FiberLink Aero GROUND single-file internal test setup\r\n"+DateTimeOffset.Now);if(preview){License();Log("License preview only; no driver changes.");return 0;}
   // A 32-bit process on 64-bit Windows sees x86 here, so this check also requires the process
   // itself to be 64-bit.
   if(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")!="AMD64")throw new Exception("Use Intel/AMD x64 Windows. ARM and 32-bit PCs are not supported by this test installer.");
   if(verify){ExtractPayload();Log("PAYLOAD VERIFIED; no driver changes.");return 0;}
   // Each returned entry is used below as a device instance path under the Enum registry key.
   string[] boards=LocalVcpBinding.Connected();Log("Connected matching boards: "+boards.Length);
   if(boards.Length!=1)throw new Exception("Connect exactly one already-programmed FiberLink Aero GROUND (10C4:8E63), then rerun setup. Found "+boards.Length+".");
   string target=boards[0];Log("Target: "+target);
   if(check){ExtractPayload();Log("PREFLIGHT PASSED; no driver changes.");return 0;}
   // Without --accept-license, a non-UI run throws and a UI run shows the dialog. Cancelling
   // returns 2, which is distinct from success (0) and error (1).
   if(!accepted){if(!ui)throw new Exception("Installation requires license acceptance. Run setup normally to review it.");if(!License()){Log("Cancelled before installation.");return 2;}accepted=true;}
   WindowsPrincipal principal=new WindowsPrincipal(WindowsIdentity.GetCurrent());
   // A non-administrator UI run relaunches itself through the runas verb, passing acceptance
   // along, then returns 0 without waiting. The elevated process writes its own log and shows its
   // own messages.
   if(!principal.IsInRole(WindowsBuiltInRole.Administrator)){if(!ui)throw new Exception("Administrator privileges required.");ProcessStartInfo s=new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,"--install --accept-license --interactive"){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};Process.Start(s);Log("Handed off to administrator process.");return 0;}
   Log("License acceptance confirmed.");
   // Any running process whose name contains the given text, in any letter case, aborts setup.
   // Each Process object is disposed as it is checked.
   foreach(Process p in Process.GetProcesses())using(p)if(p.ProcessName.IndexOf("GroundControl",StringComparison.OrdinalIgnoreCase)>=0)throw new Exception("Close Ground Control before running setup.");
   string inf=ExtractPayload();string stagedInf=LocalVcpBinding.Stage(inf);Log("Staged signed driver: "+stagedInf);
   if(!File.Exists(stagedInf)||HashFile(stagedInf)!=InfHash)throw new Exception("Staged driver integrity check failed.");
   // Records the device's previous name and driver values. A missing key logs "unavailable"
   // instead of failing.
   using(RegistryKey old=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\"+target)){Log("Previous FriendlyName: "+(old==null?"unavailable":Convert.ToString(old.GetValue("FriendlyName"))));Log("Previous driver key: "+(old==null?"unavailable":Convert.ToString(old.GetValue("Driver"))));}
   Log(LocalVcpBinding.Apply(target,stagedInf,true));
   string port=null;
   // Polls up to 20 times at 250 ms, about five seconds in total, for a PortName such as COM7. A
   // missing key or any other value keeps the loop waiting.
   for(int i=0;i<20;i++){using(RegistryKey k=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\"+target+@"\Device Parameters"))if(k!=null)port=Convert.ToString(k.GetValue("PortName"));if(port!=null&&Regex.IsMatch(port,"^COM[0-9]+$"))break;System.Threading.Thread.Sleep(250);}
   if(port==null||!Regex.IsMatch(port,"^COM[0-9]+$"))throw new Exception("Driver staged and assigned but COM port not ready. Reconnect and rerun setup.");
   // Builds the name from the port's digits; for example, COM12 gives "... (COM12)".
   string friendly=Product+" (COM"+Regex.Match(port,"[0-9]+").Value+")";LocalVcpBinding.Name(target,friendly);
   // Reads FriendlyName back from the device key and throws unless it exactly equals the name just
   // written.
   using(RegistryKey show=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\"+target))if(show==null||Convert.ToString(show.GetValue("FriendlyName"))!=friendly)throw new Exception("Friendly name readback failed.");
   // Opening at 115200 8N1 with DTR and RTS held low shows the port is usable without sending
   // data. An open failure throws into the handler.
   Log("Verified friendly name: "+friendly);using(SerialPort probe=new SerialPort(port,115200,Parity.None,8,StopBits.One)){probe.Handshake=Handshake.None;probe.DtrEnable=false;probe.RtsEnable=false;probe.Open();probe.Close();}
   // Reaching this line means every step passed. The catch below logs the full exception and, in
   // UI mode, shows its message with the log path, returning 1.
   Log("PASS: USB port opened at 115200, 8N1, no flow control; no bytes sent.\r\nNo Windows security settings or USB EEPROM changed. End-to-end fiber not tested.");if(ui)MessageBox.Show(friendly+" is ready.\r\n\r\nOpen Ground Control to connect.","FiberLink Aero - Setup complete");return 0;
  }catch(Exception ex){Log("ERROR: "+ex);if(ui)MessageBox.Show(ex.Message+"\r\n\r\nLog: "+log,"FiberLink Aero - Setup needs attention",MessageBoxButtons.OK,MessageBoxIcon.Warning);return 1;}}}
