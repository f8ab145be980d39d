/*
 * Binds one USB device, named by its instance ID and matched by a custom hardware ID, to a stock
 * serial-bridge driver through SetupAPI, and also lists, renames and stages drivers for such
 * devices. Connected returns the instance IDs of attached devices with that ID and a 32-hex-digit
 * serial. Apply takes one such ID and an INF path, finds one matching driver entry in that INF,
 * and installs it only when install is true. Name sets a friendly name once the device is started
 * without a problem, and Stage copies an INF into the system INF store. Each method opens and
 * destroys its own device information set, so they share no state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

public static class LocalVcpBinding {
 [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
 public struct Detail {
  public uint Size;
  public System.Runtime.InteropServices.ComTypes.FILETIME Date;
  public uint CompatOffset;
  public uint CompatLength;
  public IntPtr Reserved;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)] public string Section;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)] public string Inf;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)] public string Description;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst=1)] public string HardwareId;
 }

 /// <summary>
 /// Size must be set to the marshaled size before any call fills this struct; it has no CharSet
 /// because it holds no strings.
 /// </summary>
 public struct DevInfo {
  public uint Size;
  public Guid ClassGuid;
  public uint DevInst;
  public IntPtr Reserved;
 }

 [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
 public struct DriverInfo {
  public uint Size;
  public uint Type;
  public IntPtr Reserved;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)] public string Description;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)] public string Manufacturer;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)] public string Provider;
  public System.Runtime.InteropServices.ComTypes.FILETIME Date;
  public ulong Version;
 }

 [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
 public struct InstallParams {
  public uint Size;
  public uint Flags;
  public uint FlagsEx;
  public IntPtr Parent;
  public IntPtr Handler;
  public IntPtr Context;
  public IntPtr Queue;
  public IntPtr ClassReserved;
  public uint Reserved;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)] public string DriverPath;
 }

 [DllImport("setupapi.dll", SetLastError=true)]
 static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr guid, IntPtr parent);
 [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern bool SetupDiOpenDeviceInfo(IntPtr set, string id, IntPtr parent, uint flags, ref DevInfo info);
 [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern bool SetupDiGetDeviceInstallParams(IntPtr set, IntPtr dev, ref InstallParams p);
 [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern bool SetupDiSetDeviceInstallParams(IntPtr set, IntPtr dev, ref InstallParams p);
 [DllImport("setupapi.dll", SetLastError=true)]
 static extern bool SetupDiBuildDriverInfoList(IntPtr set, IntPtr dev, uint type);
 [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern bool SetupDiEnumDriverInfo(IntPtr set, IntPtr dev, uint type, uint index, ref DriverInfo driver);
 [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern bool SetupDiGetDriverInfoDetail(IntPtr set, IntPtr dev, ref DriverInfo driver, IntPtr detail, uint bytes, out uint needed);
 [DllImport("setupapi.dll")] static extern bool SetupDiDestroyDriverInfoList(IntPtr set, IntPtr dev, uint type);
 [DllImport("setupapi.dll")] static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
 [DllImport("newdev.dll", SetLastError=true)]
 static extern bool DiInstallDevice(IntPtr parent, IntPtr set, ref DevInfo dev, ref DriverInfo driver, uint flags, out bool reboot);
 [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern IntPtr SetupDiGetClassDevs(IntPtr guid, string enumerator, IntPtr parent, uint flags);
 [DllImport("setupapi.dll", SetLastError=true)]
 static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref DevInfo info);
 [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern bool SetupDiGetDeviceInstanceId(IntPtr set, ref DevInfo info, StringBuilder id, uint size, out uint needed);
 [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern bool SetupDiSetDeviceRegistryProperty(IntPtr set, ref DevInfo info, uint property, byte[] value, uint length);
 [DllImport("cfgmgr32.dll")]
 static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devinst, uint flags);
 [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern bool SetupCopyOEMInf(string source, string media,uint mediaType,uint copyStyle,StringBuilder destination,uint size,out uint required,IntPtr component);
 /// <summary>
 /// Turns a false return into a Win32Exception with the last error code, so it must directly follow
 /// the failing call; e.g. a failed open with error 2 throws "OpenExactDevice (Win32 2)".
 /// </summary>
 static void Check(bool ok,string op){ if(!ok){int c=Marshal.GetLastWin32Error();throw new Win32Exception(c,op+" (Win32 "+c+")");}}
 public static string Apply(string instance,string inf,bool install){
  // The set is created with no class so it can hold whatever device SetupDiOpenDeviceInfo adds.
  IntPtr set=SetupDiCreateDeviceInfoList(IntPtr.Zero,IntPtr.Zero);
  if(set==(IntPtr)(-1))throw new Win32Exception(Marshal.GetLastWin32Error());
  IntPtr dev=IntPtr.Zero;
  try{
   DevInfo d=new DevInfo();
   d.Size=(uint)Marshal.SizeOf(typeof(DevInfo));
   Check(SetupDiOpenDeviceInfo(set,instance,IntPtr.Zero,0,ref d),"OpenExactDevice");
   // The install-params and driver-list calls take the device element as a raw pointer, so d is
   // copied to unmanaged memory that the finally block frees.
   dev=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DevInfo)));
   Marshal.StructureToPtr(d,dev,false);
   InstallParams p=new InstallParams();
   p.Size=(uint)Marshal.SizeOf(typeof(InstallParams));
   Check(SetupDiGetDeviceInstallParams(set,dev,ref p),"GetInstallParams");
   p.Flags|=0x00010000; //DI_ENUMSINGLEINF
   p.DriverPath=inf;
   Check(SetupDiSetDeviceInstallParams(set,dev,ref p),"SetSingleInf");
   // Type 1 builds a class driver list; with the single-INF flag it holds only entries from inf.
   Check(SetupDiBuildDriverInfoList(set,dev,1),"BuildClassDriverList");
   DriverInfo selected=new DriverInfo();
   bool found=false;
   // At most 100 entries are examined; error 259, ERROR_NO_MORE_ITEMS, ends the list normally,
   // while any other failure throws.
   for(uint i=0;i<100;i++){
    DriverInfo di=new DriverInfo();
    di.Size=(uint)Marshal.SizeOf(typeof(DriverInfo));
    if(!SetupDiEnumDriverInfo(set,dev,1,i,ref di)){
     if(Marshal.GetLastWin32Error()==259)break;
     Check(false,"EnumDriverInfo");
    }
    // The 8192-byte buffer leaves room after the fixed fields for the hardware-ID multi-string;
    // its first 4 bytes must hold the struct size as the header.
    IntPtr detail=Marshal.AllocHGlobal(8192);
    try{
     Marshal.WriteInt32(detail,Marshal.SizeOf(typeof(Detail)));
     uint detailNeeded;
     Check(SetupDiGetDriverInfoDetail(set,dev,ref di,detail,8192,out detailNeeded),"DriverDetail");
     // Reading at the HardwareId offset yields the first string of the multi-string, the entry's
     // primary hardware ID.
     string hardwareId=Marshal.PtrToStringUni(IntPtr.Add(detail,(int)Marshal.OffsetOf(typeof(Detail),"HardwareId")));
     // Both the hardware ID, compared case-insensitively, and the exact description must match;
     // the first entry that matches wins.
     if(string.Equals(hardwareId,"USB\\VID_10C4&PID_EA60",StringComparison.OrdinalIgnoreCase)&&di.Description=="Silicon Labs CP210x USB to UART Bridge"){
      selected=di;found=true;break;
     }
    }finally{Marshal.FreeHGlobal(detail);}
   }
   if(!found)throw new Exception("Stock single-interface CP210x driver entry not found.");
   // With install false the method stops here after the check, and the finally block still frees
   // the list and the set.
   if(!install)return "Preview: stock CP210x driver selected; no device changes.";
   // d is read back from the unmanaged copy so DiInstallDevice gets the same element the earlier
   // calls used.
   d=(DevInfo)Marshal.PtrToStructure(dev,typeof(DevInfo));
   bool reboot;
   Check(DiInstallDevice(IntPtr.Zero,set,ref d,ref selected,0,out reboot),"InstallSelectedStockDriver");
   return "Installed stock driver on exact custom-PID instance. RebootRequired="+reboot;
  }finally{
   // The driver list is destroyed only when dev was allocated, since it was built against that
   // pointer.
   if(dev!=IntPtr.Zero){SetupDiDestroyDriverInfoList(set,dev,1);Marshal.FreeHGlobal(dev);}
   SetupDiDestroyDeviceInfoList(set);
  }
 }
 public static string[] Connected(){
  List<string>devices=new List<string>();
  // Flags 6 combine DIGCF_PRESENT and DIGCF_ALLCLASSES, so only attached devices under the USB
  // enumerator are listed.
  IntPtr set=SetupDiGetClassDevs(IntPtr.Zero,"USB",IntPtr.Zero,6);
  if(set==(IntPtr)(-1))throw new Win32Exception(Marshal.GetLastWin32Error());
  try{
   for(uint index=0;;index++){
    DevInfo d=new DevInfo();d.Size=(uint)Marshal.SizeOf(typeof(DevInfo));
    if(!SetupDiEnumDeviceInfo(set,index,ref d)){
     if(Marshal.GetLastWin32Error()==259)break;
     Check(false,"EnumerateDevice");
    }
    StringBuilder id=new StringBuilder(1024);uint needed;
    Check(SetupDiGetDeviceInstanceId(set,ref d,id,1024,out needed),"GetInstance");
    string value=id.ToString();
    // Only IDs with the custom VID/PID and exactly 32 hex digits after the last backslash are
    // kept; an ID with a 12-character serial is skipped.
    if(Regex.IsMatch(value,@"^USB\\VID_10C4&PID_8E63\\[0-9A-F]{32}$",RegexOptions.IgnoreCase))devices.Add(value);
   }
  }finally{SetupDiDestroyDeviceInfoList(set);}
  return devices.ToArray();
 }

 public static void Name(string instance,string name){
  IntPtr set=SetupDiCreateDeviceInfoList(IntPtr.Zero,IntPtr.Zero);
  if(set==(IntPtr)(-1))throw new Win32Exception(Marshal.GetLastWin32Error());
  try{
   DevInfo d=new DevInfo();d.Size=(uint)Marshal.SizeOf(typeof(DevInfo));
   Check(SetupDiOpenDeviceInfo(set,instance,IntPtr.Zero,0,ref d),"OpenDeviceForName");
   // CM_Get_DevNode_Status returns 0 on success, and bit 0x8 is DN_STARTED; status 0x0180200A with
   // problem 0 passes, while any nonzero problem or cm throws before the name is written.
   uint status,problem;uint cm=CM_Get_DevNode_Status(out status,out problem,d.DevInst,0);
   if(cm!=0||problem!=0||(status&0x8)==0)throw new Exception("Device not started and healthy; status="+status+", problem="+problem+", CM="+cm);
   // The value must be a null-terminated UTF-16 string, so "Port" becomes 10 bytes; property 12 is
   // the friendly name.
   byte[] bytes=Encoding.Unicode.GetBytes(name+"\0");
   Check(SetupDiSetDeviceRegistryProperty(set,ref d,12,bytes,(uint)bytes.Length),"SetFriendlyName");
  }finally{SetupDiDestroyDeviceInfoList(set);}
 }

 public static string Stage(string source){
  StringBuilder destination=new StringBuilder(1024);uint required;
  // Media type 1 treats the source's directory as the media root; the returned string is the path
  // of the copied INF, and the buffer holds up to 1024 characters.
  Check(SetupCopyOEMInf(source,Path.GetDirectoryName(source),1,0,destination,1024,out required,IntPtr.Zero),"StageSignedDriver");
  return destination.ToString();
 }
}
