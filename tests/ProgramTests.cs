/*
 * Runs the setup program through Setup.Run and Setup.WithDialog, then checks the exit code and the
 * captured log. Exit code 0 means success, 1 means refused options or failed checks, and 2 means a
 * cancelled dialog. The tests cover the license dialog gating the Install button, argument
 * validation, the x64-only rule, the archive integrity check, board counting and the install
 * preconditions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;
public class ProgramTests {
 [Fact] public void LicensePreviewShowsTheResourcesAndWaitsForAcceptance(){
  string title=null,text=null;bool art=false,before=true,after=false;
  // The callback runs while the dialog is shown. It records whether Install is enabled before and
  // after ticking the checkbox, then clicks it so the program can return.
  int rc=Setup.WithDialog(f=>{title=f.Text;art=f.Icon!=null&&Setup.Find<PictureBox>(f).Image!=null;text=Setup.Find<TextBox>(f).Text;Button install=Setup.Find<Button>(f,"Install");before=install.Enabled;Setup.Find<CheckBox>(f).Checked=true;after=install.Enabled;install.PerformClick();},out string log,"--license-preview");
  Assert.Equal(0,rc);Assert.Equal("FiberLink Aero GROUND Setup",title);Assert.True(art);Assert.StartsWith("STAND-IN LICENCE TEXT",text);Assert.False(before);Assert.True(after);
  Assert.Contains("License preview only; no driver changes.",log);}
 [Theory,InlineData("Unknown option: --bogus","--bogus"),InlineData("Choose one operation.","--check","--verify-payload")]
 public void BadOptionsStopBeforeAnyWork(string reason,params string[] args){
  // Argument errors must appear as plain messages, without any internal test setup text.
  Assert.Equal(1,Setup.Run(out string log,args));Assert.Contains(reason,log);Assert.DoesNotContain("internal test setup",log);}
 [Fact] public void OnlyX64GetsPastThePreview(){
  // The architecture is read from this variable, so the finally block restores AMD64 for later
  // tests. The license preview still returns 0 because it runs before the architecture check.
  Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE","ARM64");
  try{Assert.Equal(1,Setup.Run(out string log,"--verify-payload"));Assert.Contains("Use Intel/AMD x64 Windows.",log);
   Assert.Equal(0,Setup.WithDialog(f=>{},out log,"--license-preview"));}
  finally{Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE","AMD64");}}
 [Fact] public void VerifyPayloadRefusesTheStandInArchive(){
  Assert.Equal(1,Setup.Run(out string log,"--verify-payload"));Assert.Contains("Embedded driver archive integrity check failed.",log);}
 [Fact] public void CheckNeedsExactlyOneBoard(){
  string log;
  // Neither device matches the board's pattern, so the count is 0. Adding a second board-shaped
  // device makes it 2.
  Setup.Connect(@"USB\VID_10C4&PID_8E63\5&1A2B&0&3",@"USB\VID_10C4&PID_EA60\0123456789ABCDEF0123456789ABCDEF");
  Assert.Equal(1,Setup.Run(out log,"--check"));Assert.Contains("Found 0.",log);
  Setup.Connect(Setup.Board,@"USB\VID_10C4&PID_8E63\FEDCBA9876543210FEDCBA9876543210");
  Assert.Equal(1,Setup.Run(out log,"--check"));Assert.Contains("Found 2.",log);
  Setup.Connect(Setup.Board);
  // With exactly one board, the target is printed and the check then stops at the archive
  // integrity failure.
  Assert.Equal(1,Setup.Run(out log,"--check"));Assert.Contains("Target: "+Setup.Board+Environment.NewLine,log);Assert.Contains("Embedded driver archive integrity check failed.",log);}
 [Fact] public void InstallNeedsAcceptanceAndGroundControlClosed(){
  string log;Setup.Connect(Setup.Board);
  Assert.Equal(1,Setup.Run(out log,"--install"));Assert.Contains("Installation requires license acceptance.",log);
  // Copying the sleep binary under this name gives a running process that setup must detect. The
  // finally block kills it.
  string gc=Path.Combine(Setup.Root,"GroundControl");File.Copy("/bin/sleep",gc,true);
  using(Process p=Process.Start(gc,"60"))try{Assert.Equal(1,Setup.Run(out log,"--install","--accept-license"));Assert.Contains("Close Ground Control before running setup.",log);}finally{p.Kill();}}
 [Fact] public void CancelledInteractiveInstallReturns2(){
  Setup.Connect(Setup.Board);
  Assert.Equal(2,Setup.WithDialog(f=>Setup.Find<Button>(f,"Cancel").PerformClick(),out string log,"--interactive"));Assert.Contains("Cancelled before installation.",log);}
}
