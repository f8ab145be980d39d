/*
 * Checks LocalVcpBinding against a simulated device tree under Setup.Root. Staging copies the INF
 * byte for byte under an oem name. A preview Apply writes nothing, and a real Apply sets the
 * Driver value and port name. The constructor connects exactly one board before each test.
 */
using System;
using System.IO;
using Xunit;
public class LocalVcpBindingTests {
 public LocalVcpBindingTests(){Setup.Connect(Setup.Board);}
 [Fact] public void StageCopiesTheInfIntoTheStore(){
  string staged=LocalVcpBinding.Stage(Path.GetFullPath("slabvcp.inf"));
  Assert.StartsWith(Path.Combine(Setup.Root,"registry","INF","oem"),staged);Assert.Equal(File.ReadAllBytes("slabvcp.inf"),File.ReadAllBytes(staged));}
 [Fact] public void ApplySelectsAndInstallsTheStockEntryThenNameSticks(){
  string inf=Path.GetFullPath("slabvcp.inf");
  // Name must fail before any install, which shows that its later success depends on the real
  // Apply.
  Assert.Contains("Device not started",Assert.Throws<Exception>(()=>LocalVcpBinding.Name(Setup.Board,"x")).Message);
  Assert.StartsWith("Preview: stock CP210x driver selected",LocalVcpBinding.Apply(Setup.Board,inf,false));Assert.Null(Setup.Value(Setup.Board,"Driver"));
  Assert.Equal("Installed stock driver on exact custom-PID instance. RebootRequired=False",LocalVcpBinding.Apply(Setup.Board,inf,true));
  Assert.Matches(@"^\{4d36e978-e325-11ce-bfc1-08002be10318\}\\0000$",Setup.Value(Setup.Board,"Driver"));Assert.Equal("COM3",Setup.Value(Setup.Board+@"\Device Parameters","PortName"));
  LocalVcpBinding.Name(Setup.Board,"FiberLink Aero GROUND (COM3)");Assert.Equal("FiberLink Aero GROUND (COM3)",Setup.Value(Setup.Board,"FriendlyName"));}
 [Fact] public void ApplyRefusesAnInfWithoutTheStockEntry(){
  string inf=Path.Combine(Setup.Root,"other.inf");
  // Only the product ID changes, so the file stays otherwise identical and the refusal comes from
  // the missing entry match.
  File.WriteAllText(inf,File.ReadAllText("slabvcp.inf").Replace("PID_EA60","PID_EA61"));
  Assert.Equal("Stock single-interface CP210x driver entry not found.",Assert.Throws<Exception>(()=>LocalVcpBinding.Apply(Setup.Board,inf,false)).Message);}
}
