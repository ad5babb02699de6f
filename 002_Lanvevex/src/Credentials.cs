/*
 * Wraps the Win32 CredWriteW, CredReadW and CredDeleteW calls through P/Invoke. Each secret is
 * stored as UTF-8 bytes in a generic credential keyed by the target string. Unmanaged and managed
 * copies of the secret are zeroed before release.
 */
using System.Runtime.InteropServices;
using System.Text;
namespace Lanvevex;
/// <summary>Stores secrets in the current user's Windows Credential Manager.</summary>
static class Credentials
{
 /// <summary>
 /// Mirrors the Win32 CREDENTIALW layout; field order and types must match, because CredRead
 /// results are marshalled into it.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
 struct Credential
 {
  public uint Flags,Type;public string TargetName,Comment;public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
  public uint CredentialBlobSize;public nint CredentialBlob;public uint Persist,AttributeCount;public nint Attributes;public string TargetAlias,UserName;
 }
 [DllImport("advapi32.dll",EntryPoint="CredWriteW",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool Write(ref Credential credential,uint flags);
 [DllImport("advapi32.dll",EntryPoint="CredReadW",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool Read(string target,uint type,uint flags,out nint value);
 [DllImport("advapi32.dll",EntryPoint="CredDeleteW",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool Delete(string target,uint type,uint flags);
 [DllImport("advapi32.dll",EntryPoint="CredFree")] static extern void CredFree(nint value);
 public static void Save(string target,string secret)
 {
  var bytes=Encoding.UTF8.GetBytes(secret);var ptr=Marshal.AllocHGlobal(bytes.Length);
  try
  {
   Marshal.Copy(bytes,0,ptr,bytes.Length);
   // Type 1 is a generic credential and Persist 2 is local-machine persistence; writing an
   // existing target overwrites it.
   var c=new Credential{Type=1,TargetName=target,CredentialBlobSize=(uint)bytes.Length,CredentialBlob=ptr,Persist=2};
   if(!Write(ref c,0))throw new System.ComponentModel.Win32Exception();
  }finally{for(var i=0;i<bytes.Length;i++)Marshal.WriteByte(ptr,i,0);Marshal.FreeHGlobal(ptr);Array.Clear(bytes);}
 }
 public static string? Get(string target)
 {
  // Error 1168 (ERROR_NOT_FOUND) means no credential exists for the target, so null is returned;
  // any other failure throws with the last Win32 error.
  if(!Read(target,1,0,out var p)){if(Marshal.GetLastWin32Error()==1168)return null;throw new System.ComponentModel.Win32Exception();}
  try
  {
   // The blob is copied into a managed array before CredFree releases the buffer CredRead
   // allocated.
   var c=Marshal.PtrToStructure<Credential>(p);var bytes=new byte[(int)c.CredentialBlobSize];Marshal.Copy(c.CredentialBlob,bytes,0,bytes.Length);
   try{return Encoding.UTF8.GetString(bytes);}finally{Array.Clear(bytes);}
  }finally{CredFree(p);}
 }
 /// <summary>
 /// Removing a target that does not exist (error 1168) is a no-op rather than an error.
 /// </summary>
 public static void Remove(string target){if(!Delete(target,1,0)&&Marshal.GetLastWin32Error()!=1168)throw new System.ComponentModel.Win32Exception();}
}
