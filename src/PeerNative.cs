/*
 * Extracts a native peer-connection and data-channel library bundled in Assets, writes it to disk
 * and loads it, then exposes its functions through P/Invoke. Load reads the embedded bytes, hashes
 * them, and copies them into a per-hash folder under local application data. A named mutex guards
 * that copy so processes sharing the folder do not race. It then maps the file by full path, and
 * the imports below name the same file. Most imported functions return an int handle or status,
 * which Check turns into an exception when negative.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;

internal static class PeerNative
{
    private const string Dll="velrelix-datachannel.dll";
    /// <summary>
    /// Serializes Load within this process; the named mutex inside Load covers other processes.
    /// </summary>
    private static readonly object Gate=new object();
    /// <summary>
    /// Stays zero until LoadLibraryEx succeeds and is never reset, so later Load calls return at
    /// once.
    /// </summary>
    private static IntPtr library;

    /// <summary>
    /// Sequential layout means field order and widths define the memory passed by ref to
    /// rtcCreatePeerConnection, so reordering fields or changing a type changes what the native
    /// side reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)]
    internal struct Config
    {
        public IntPtr IceServers;
        public int IceCount;
        public IntPtr Proxy;
        public IntPtr Bind;
        public int Certificate;
        public int Policy;
        public byte Tcp;
        public byte UdpMux;
        public byte Manual;
        public byte Media;
        public ushort PortFirst;
        public ushort PortLast;
        public int Mtu;
        public int MaxMessage;
    }
    /// <summary>
    /// ICE transport policy for Config.Policy; 0 lets ICE use every kind of candidate.
    /// </summary>
    internal static class TransportPolicies
    {
        internal const int Default=0;
    }
    /// <summary>
    /// Delegate instances handed to the native side must stay referenced by the caller while
    /// callbacks can still fire, because the garbage collector does not track native copies.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void State(int id,int state,IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Event(int id,IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Message(int id,IntPtr bytes,int size,IntPtr user);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]
    internal static extern int rtcCreatePeerConnection(ref Config config);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]
    internal static extern int rtcDeletePeerConnection(int pc);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]
    internal static extern int rtcClosePeerConnection(int pc);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]
    internal static extern int rtcSetGatheringStateChangeCallback(int pc,State callback);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]
    internal static extern int rtcSetStateChangeCallback(int pc,State callback);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]
    internal static extern int rtcSetDataChannelCallback(int pc,State callback);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl,CharSet=CharSet.Ansi)]
    internal static extern int rtcSetRemoteDescription(int pc,string sdp,string type);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl,CharSet=CharSet.Ansi)]
    internal static extern int rtcCreateDataChannel(int pc,string label);

    /// <summary>
    /// The native side writes into the builder, limited to the given size.
    /// </summary>
    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl,CharSet=CharSet.Ansi)]
    internal static extern int rtcGetLocalDescription(int pc,StringBuilder buffer,int size);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]
    internal static extern int rtcSetMessageCallback(int dc,Message callback);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]
    internal static extern int rtcSetOpenCallback(int dc,Event callback);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]
    internal static extern int rtcSetClosedCallback(int dc,Event callback);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]
    internal static extern int rtcGetBufferedAmount(int dc);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]
    internal static extern int rtcSendMessage(int dc,byte[] data,int size);

    [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]
    internal static extern int rtcDeleteDataChannel(int dc);

    [DllImport("kernel32",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern IntPtr LoadLibraryEx(string name,IntPtr file,uint flags);

    internal static void Load()
    {
        lock(Gate)
        {
            if(library!=IntPtr.Zero)return;
            byte[] data;
            using(Stream source=Assets.Open(Dll))
            using(MemoryStream buffer=new MemoryStream())
            {
                source.CopyTo(buffer);
                data=buffer.ToArray();
            }
            // The content hash names both the folder and the mutex, so differing library bytes get
            // separate folders and separate locks.
            string hash=DistributionProtocol.Hash(data);
            string directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WelbeLio/P2P/native/"+hash);
            string file=Path.Combine(directory,Dll);
            Directory.CreateDirectory(directory);
            // The Local namespace limits the mutex to the current session.
            using(Mutex guard=new Mutex(false,"Local\\VelrelixPeerNative-"+hash))
            {
                bool entered=false;
                try
                {
                    // Waits at most 15 seconds. An abandoned mutex still grants ownership, and the
                    // hash check below rechecks whatever a dead holder left behind.
                    try{entered=guard.WaitOne(15000);}
                    catch(AbandonedMutexException){entered=true;}
                    if(!entered)throw new IOException("Модуль обмена занят.");
                    // An existing file is rewritten only when its hash differs from the embedded
                    // bytes.
                    if(!File.Exists(file) || DistributionProtocol.FileHash(file)!=hash)
                    {
                        // Writing to a unique temporary name first means the final path only ever
                        // holds a complete file.
                        string temporary=file+"."+Guid.NewGuid().ToString("N");
                        File.WriteAllBytes(temporary,data);
                        if(File.Exists(file))File.Replace(temporary,file,null);
                        else File.Move(temporary,file);
                    }
                    // Flag 0x100 searches the DLL's own folder for its dependencies and 0x800
                    // searches System32.
                    library=LoadLibraryEx(file,IntPtr.Zero,0x00000800|0x00000100);
                    if(library==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally{if(entered)guard.ReleaseMutex();}
            }
        }
    }

    /// <summary>
    /// A negative value throws and anything else passes through; for example, handle 3 is returned
    /// and -1 throws.
    /// </summary>
    internal static int Check(int value)
    {
        if(value<0)throw new IOException("Прямое соединение недоступно.");
        return value;
    }
}
