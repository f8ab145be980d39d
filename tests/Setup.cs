using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization=true)]
/// <summary>
/// Runs the program as a user would, on the stand-in x64 host: logs and the registry store (the
/// stand-in boards) go to a fresh temporary folder, set before the registry is first used.
/// </summary>
static class Setup {
 public static readonly string Root=Path.Combine(Path.GetTempPath(),"fiberlink-tests-"+Guid.NewGuid().ToString("N"));
 public const string Enum=@"SYSTEM\CurrentControlSet\Enum\",Board=@"USB\VID_10C4&PID_8E63\0123456789ABCDEF0123456789ABCDEF";
 static Setup(){Environment.SetEnvironmentVariable("XDG_DATA_HOME",Path.Combine(Root,"data"));Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",Path.Combine(Root,"registry"));Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE","AMD64");}
 static string Logs{get{return Path.Combine(Root,"data","LanteVio","FiberLink-Setup","Logs");}}
 /// <summary>Leaves exactly the given boards connected.</summary>
 public static void Connect(params string[] instances){Registry.LocalMachine.DeleteSubKeyTree(Enum+"USB",false);foreach(string i in instances)Registry.LocalMachine.CreateSubKey(Enum+i).Close();}
 public static string Value(string key,string name){using(RegistryKey k=Registry.LocalMachine.OpenSubKey(Enum+key))return k==null?null:k.GetValue(name) as string;}
 public static int Run(out string log,params string[] args){if(Directory.Exists(Logs))Directory.Delete(Logs,true);int rc=Program.Main(args);log=File.ReadAllText(Directory.GetFiles(Logs).Single());return rc;}
 /// <summary>Runs the program while each dialog it opens is handed to act, then cancelled if act left it open.</summary>
 public static int WithDialog(Action<Form> act,out string log,params string[] args){
  Exception failed=null;
  using(Timer t=new Timer{Interval=100}){
   t.Tick+=delegate{foreach(Form f in Application.OpenForms)if(f.Modal&&f.DialogResult==DialogResult.None){try{act(f);}catch(Exception e){failed=failed??e;}if(f.DialogResult==DialogResult.None)f.DialogResult=DialogResult.Cancel;break;}};
   t.Start();int rc=Run(out log,args);if(failed!=null)throw failed;return rc;}}
 public static T Find<T>(Control c,string text=null)where T:Control{foreach(Control x in c.Controls){T hit=x as T!=null&&(text==null||x.Text==text)?(T)x:Find<T>(x,text);if(hit!=null)return hit;}return null;}
}
