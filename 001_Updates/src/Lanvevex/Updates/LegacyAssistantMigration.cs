/*
 * Moves a running assistant instance of the launcher onto a separate runtime copy so that the
 * install folder can be replaced. TryMigrate reads the assistant's command line through Arguments.
 * It checks that the assistant is in overlay mode for a game whose start time and image path still
 * match, and prepares the runtime copy. It then posts a message to the assistant's single window
 * thread, waits for it to exit and relaunches the runtime with the same arguments. ImagePath reads
 * a process's executable path through OpenProcess and QueryFullProcessImageName and closes the
 * handle on every path.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
namespace Lanvevex.Updates;
public static class LegacyAssistantMigration
{
    private delegate bool WindowCallback(IntPtr window,IntPtr param);
    [DllImport("user32.dll")]private static extern bool EnumWindows(WindowCallback callback,IntPtr param);
    [DllImport("user32.dll")]private static extern uint GetWindowThreadProcessId(IntPtr window,out uint pid);
    [DllImport("user32.dll",SetLastError=true)]private static extern bool PostThreadMessage(uint thread,uint message,UIntPtr wparam,IntPtr lparam);
    [DllImport("ntdll.dll")]private static extern int NtQueryInformationProcess(IntPtr process,int kind,IntPtr buffer,int size,out int required);
    [DllImport("shell32.dll",CharSet=CharSet.Unicode)]private static extern IntPtr CommandLineToArgvW(string line,out int count);
    [DllImport("kernel32.dll")]private static extern IntPtr LocalFree(IntPtr memory);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern IntPtr OpenProcess(uint access,bool inherit,int pid);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]private static extern bool QueryFullProcessImageName(IntPtr process,int flags,StringBuilder path,ref int size);
    [DllImport("kernel32.dll")]private static extern bool CloseHandle(IntPtr handle);
    public static string ImagePath(Process process)
    {
        var handle=OpenProcess(0x1000,false,process.Id);
        // The Win32 error is read right after the failed call, before another call can overwrite
        // it.
        if(handle==IntPtr.Zero)throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // size goes in as the buffer capacity in characters and is updated by the call to the
            // number of characters written.
            var builder=new StringBuilder(32768);var size=builder.Capacity;
            if(!QueryFullProcessImageName(handle,0,builder,ref size))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return builder.ToString();
        }
        finally{CloseHandle(handle);}
    }
    public static async Task<bool> TryMigrate(Process assistant, string install)
    {
        // Only an assistant that runs the launcher executable from this install is migrated; any
        // other image returns false, which the caller treats as an ordinary open launcher window.
        if(!string.Equals(assistant.MainModule?.FileName,Path.Combine(install,"LANVEVEX Launcher.exe"),StringComparison.OrdinalIgnoreCase))return false;
        var args=Arguments(assistant);
        // The command line must have exactly five entries: the executable, --jd-main-overlay, the
        // game pid, the game's UTC start ticks and the game's image path.
        if(args.Length!=5||args[1]!="--jd-main-overlay"||!int.TryParse(args[2],out var pid)||!long.TryParse(args[3],out var gameTicks))return false;
        // A game that has exited fails the identity check too, so its assistant is never skipped
        // as if it had exited itself.
        Process found;
        try{found=Process.GetProcessById(pid);}catch(ArgumentException){throw new IOException("Assistant game identity changed; update deferred.");}
        using var game=found;
        var gameStart=game.StartTime.ToUniversalTime();
        if(gameStart.Ticks!=gameTicks||!string.Equals(game.MainModule?.FileName,args[4],StringComparison.OrdinalIgnoreCase))throw new IOException("Assistant game identity changed; update deferred.");
        // The runtime copy is prepared before the assistant is asked to exit, so a failure here
        // leaves the assistant running.
        var runtime=AssistantRuntime.Prepare(install,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANVEVEX","Launcher","AssistantRuntime"));
        var threads=new HashSet<uint>();
        // Collects the distinct threads that own top-level windows of the assistant; the callback
        // returns true to keep enumerating.
        EnumWindows((window,_)=>{var thread=GetWindowThreadProcessId(window,out var owner);if(owner==(uint)assistant.Id)threads.Add(thread);return true;},IntPtr.Zero);
        // With zero or several window threads there is no single dispatcher to post to, so the
        // update is deferred instead of guessing.
        if(threads.Count!=1)throw new IOException("Cannot identify the assistant dispatcher safely; update deferred.");
        if(!PostThreadMessage(threads.Single(),0x12,UIntPtr.Zero,IntPtr.Zero))throw new IOException("Could not ask the assistant to exit; update deferred.");
        // WaitAsync throws TimeoutException after 15 seconds, and the relaunch below is then
        // skipped.
        await assistant.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
        var startInfo=new ProcessStartInfo(runtime){WorkingDirectory=Path.GetDirectoryName(runtime),UseShellExecute=true};
        // Skip(1) drops the old executable path, so the runtime receives the same four overlay
        // arguments.
        foreach(var argument in args.Skip(1))startInfo.ArgumentList.Add(argument);
        using var process=Process.Start(startInfo)??throw new IOException("Could not restore assistant after migration.");
        return true;
    }
    private static string[] Arguments(Process process)
    {
        // The first call only reports the required buffer size; sizes outside 16 to 131072 bytes
        // are rejected before any allocation.
        NtQueryInformationProcess(process.Handle,60,IntPtr.Zero,0,out var size);if(size<16||size>131072)throw new IOException("Cannot inspect launcher process identity.");
        var buffer=Marshal.AllocHGlobal(size);
        try
        {
            if(NtQueryInformationProcess(process.Handle,60,buffer,size,out _)!=0)throw new IOException("Cannot inspect launcher process identity.");
            // The buffer starts with a counted Unicode string: a byte length in its first two
            // bytes, then a pointer at pointer-size offset that the bounds check requires to point
            // inside this same buffer.
            var length=(ushort)Marshal.ReadInt16(buffer);var pointer=Marshal.ReadIntPtr(buffer,IntPtr.Size==8?8:4);
            // An odd byte length cannot hold whole UTF-16 characters; an even length of 40 bytes,
            // for example, is read as 20 characters.
            if(length%2!=0||pointer.ToInt64()<buffer.ToInt64()||pointer.ToInt64()+length>buffer.ToInt64()+size)throw new IOException("Invalid process command line.");
            var line=Marshal.PtrToStringUni(pointer,length/2)??"";
            // CommandLineToArgvW splits the line by Windows quoting rules into one allocated
            // block, which LocalFree releases after the strings are copied out.
            var argv=CommandLineToArgvW(line,out var count);if(argv==IntPtr.Zero)throw new IOException("Cannot parse launcher process identity.");
            try{return Enumerable.Range(0,count).Select(i=>Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv,i*IntPtr.Size))??"").ToArray();}
            finally{LocalFree(argv);}
        }
        finally{Marshal.FreeHGlobal(buffer);}
    }
}
