/*
 * Wraps the Windows Cloud Files API (cldapi.dll) and the WinRT sync-root manager so that a
 * per-user sync root can be registered, filled with placeholders, inspected, updated, pinned,
 * dehydrated and removed. Register stores the UTF-8 id as the sync-root context. Registered and
 * RootIdentity later read that context back to prove ownership before UnregisterOwned acts.
 * Methods that change files open them through ProtectedFile or MetadataHandle, then run Inspect
 * again while that handle is held, so each decision rests on the state seen under the handle.
 * Every cldapi HRESULT passes through Check, which turns a negative value into an IOException that
 * carries the hex code.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SelnoLia
{
    public static class CloudFilesNative
    {
        /// <summary>
        /// Provider GUID placed in each StorageProviderSyncRootInfo that Register builds.
        /// </summary>
        public static readonly Guid ProviderId = new Guid("dea1e234-98d9-41a6-9f13-ec1b745b6d01");
        private const string Dll = "cldapi.dll";
        [StructLayout(LayoutKind.Sequential)] public struct PlatformInfo { public uint Build, Revision, Integration; }
        [DllImport(Dll)] public static extern int CfGetPlatformInfo(out PlatformInfo info);
        /// <summary>
        /// Takes a table of callback registrations and returns a connection key; CfExecute and
        /// CfReportProviderProgress use this key, and CfDisconnectSyncRoot uses it to end the
        /// connection.
        /// </summary>
        [DllImport(Dll, CharSet=CharSet.Unicode)] public static extern int CfConnectSyncRoot(string root,[In] CallbackRegistration[] callbacks,IntPtr context,uint flags,out long key);
        [DllImport(Dll)] public static extern int CfDisconnectSyncRoot(long key);
        [DllImport(Dll, CharSet=CharSet.Unicode)] private static extern int CfCreatePlaceholders(string root,[In,Out] Placeholder[] files,uint count,uint flags,out uint processed);
        [DllImport(Dll)] public static extern int CfExecute(ref OperationInfo info,ref TransferParameters parameters);
        [DllImport(Dll)] public static extern int CfReportProviderProgress(long connection,long transfer,long total,long complete);
        [DllImport(Dll, CharSet=CharSet.Unicode)] private static extern int CfGetSyncRootInfoByPath(string path,int kind,IntPtr buffer,uint length,out uint returned);
        [DllImport(Dll, CharSet=CharSet.Unicode)] private static extern int CfOpenFileWithOplock(string path,uint flags,out IntPtr handle);
        [DllImport(Dll)] private static extern void CfCloseHandle(IntPtr handle);
        [DllImport(Dll)][return: MarshalAs(UnmanagedType.U1)] private static extern bool CfReferenceProtectedHandle(IntPtr handle);
        [DllImport(Dll)] private static extern IntPtr CfGetWin32HandleFromProtectedHandle(IntPtr handle);
        [DllImport(Dll)] private static extern void CfReleaseProtectedHandle(IntPtr handle);
        [DllImport(Dll)] private static extern int CfRevertPlaceholder(IntPtr handle,uint flags,IntPtr overlapped);
        [DllImport(Dll)] private static extern int CfGetPlaceholderInfo(IntPtr handle,int kind,IntPtr buffer,uint length,out uint returned);
        [DllImport(Dll)] private static extern uint CfGetPlaceholderStateFromAttributeTag(uint attributes,uint tag);
        [DllImport(Dll)] private static extern int CfSetPinState(IntPtr handle,int pin,uint flags,IntPtr overlapped);
        [DllImport(Dll)] private static extern int CfDehydratePlaceholder(IntPtr handle,long offset,long length,uint flags,IntPtr overlapped);
        [DllImport(Dll)] private static extern int CfHydratePlaceholder(IntPtr handle,long offset,long length,uint flags,IntPtr overlapped);
        [DllImport(Dll)] private static extern int CfUpdatePlaceholder(IntPtr handle,IntPtr metadata,IntPtr identity,uint identityLength,IntPtr ranges,uint count,uint flags,IntPtr usn,IntPtr overlapped);
        [DllImport(Dll)] private static extern int CfSetInSyncState(IntPtr handle,int state,uint flags,IntPtr usn);
        [DllImport(Dll)] private static extern int CfConvertToPlaceholder(IntPtr handle,IntPtr identity,uint length,uint flags,IntPtr usn,IntPtr overlapped);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetFileInformationByHandleEx(Microsoft.Win32.SafeHandles.SafeFileHandle handle,int infoClass,out AttributeTag info,uint size);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool SetFileInformationByHandle(IntPtr handle,int infoClass,ref int info,uint size);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetFileSizeEx(IntPtr handle,out long size);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool ReadFile(IntPtr handle,IntPtr buffer,uint count,out uint read,IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetOverlappedResult(IntPtr handle,IntPtr overlapped,out uint transferred,bool wait);
        /// <summary>
        /// Follows the HRESULT rule: zero or positive is success, so informational codes pass. A
        /// negative value becomes an IOException whose message appends the code as eight hex
        /// digits, e.g. -2147024891 gives 0x80070005, with the framework's exception for that
        /// HRESULT as the inner exception.
        /// </summary>
        public static void Check(int result, string action)
        {
            if (result >= 0) return;
            throw new IOException(action + " (Windows 0x" + ((uint)result).ToString("X8") + ")", Marshal.GetExceptionForHR(result));
        }
        /// <summary>
        /// Guard run by Register. It requires a 64-bit process, a working CfGetPlatformInfo, build
        /// 17763 or later, and a sync-root manager that reports support. Each failure throws
        /// IOException instead of returning false.
        /// </summary>
        public static void Supported()
        {
            if (IntPtr.Size != 8) throw new IOException("Soubory na vyžádání vyžadují 64bitové Windows 10/11.");
            PlatformInfo info; Check(CfGetPlatformInfo(out info), "Cloud Files API není dostupné");
            if (info.Build < 17763) throw new IOException("Soubory na vyžádání vyžadují Windows 10 verze 1809 nebo novější.");
            if (!Windows.Storage.Provider.StorageProviderSyncRootManager.IsSupported()) throw new IOException("Windows nepodporuje tento cloudový kořen.");
        }
        /// <summary>
        /// The id must be exactly 32 hex digits (Guid format "N", no hyphens). The result joins a
        /// fixed prefix, the current user's SID and the id with '!', so each user gets a separate
        /// registration for the same id.
        /// </summary>
        public static string RegistrationId(string id) { Guid parsed; if (!Guid.TryParseExact(id,"N",out parsed)) throw new IOException("Neplatný identifikátor cloudového kořene."); return "DravoNia!" + WindowsIdentity.GetCurrent().User.Value + "!" + id; }
        public static void Register(string root, string id, string display, string icon)
        {
            Supported();
            string rid = RegistrationId(id);
            // Registering a root that is already owned does nothing; Registered requires both the
            // per-user registry mapping and the root's stored context to match.
            if (Registered(root,id)) return;
            // CfRegisterSyncRoot takes over an injected/reparse directory.
            // Validate every existing ancestor before handing the path to Windows.
            using(var existing=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager\"+rid)) if(existing!=null) throw new IOException("Identifikátor už patří jinému cloudovému kořeni. Původní registrace byla zachována.");
            Safety.NoReparseAncestors(root);
            // Only an existing, empty folder is accepted, so no unmanaged files sit inside the new
            // root.
            if(!Directory.Exists(root)||Directory.GetFileSystemEntries(root).Length!=0)throw new IOException("Pro nový cloudový kořen vyberte prázdnou existující složku na NTFS.");
            if(new DriveInfo(Path.GetPathRoot(root)).DriveFormat!="NTFS")throw new IOException("Soubory na vyžádání vyžadují místní svazek NTFS.");
            // The WinRT operation is polled every 10 ms instead of awaited, which keeps this
            // method synchronous. After 30 seconds it is cancelled and IOException is thrown;
            // otherwise GetResults returns the folder and the operation is closed.
            var folderAsync=Windows.Storage.StorageFolder.GetFolderFromPathAsync(root);var open=System.Diagnostics.Stopwatch.StartNew();while(folderAsync.Status==Windows.Foundation.AsyncStatus.Started){if(open.Elapsed.TotalSeconds>30){folderAsync.Cancel();throw new IOException("Windows neotevřel vybranou složku v časovém limitu.");}Thread.Sleep(10);}var folder=folderAsync.GetResults();folderAsync.Close();
            // Full hydration and always-full population mean whole files and whole directory
            // listings are supplied up front; the InSync flags choose which timestamp changes
            // clear a file's in-sync state.
            var info=new Windows.Storage.Provider.StorageProviderSyncRootInfo
            {
                Id=rid,Path=folder,DisplayNameResource="DravoNia · "+display,IconResource=icon+",0",Version="1.1.1",ProviderId=ProviderId,
                HydrationPolicy=Windows.Storage.Provider.StorageProviderHydrationPolicy.Full,
                PopulationPolicy=Windows.Storage.Provider.StorageProviderPopulationPolicy.AlwaysFull,
                HydrationPolicyModifier=Windows.Storage.Provider.StorageProviderHydrationPolicyModifier.None,
                InSyncPolicy=Windows.Storage.Provider.StorageProviderInSyncPolicy.FileCreationTime|Windows.Storage.Provider.StorageProviderInSyncPolicy.DirectoryCreationTime|Windows.Storage.Provider.StorageProviderInSyncPolicy.FileLastWriteTime,
                HardlinkPolicy=Windows.Storage.Provider.StorageProviderHardlinkPolicy.None,
                AllowPinning=true,ShowSiblingsAsGroup=true
            };
            // The UTF-8 bytes of the plain id, not the registration id, become the sync-root
            // context; RootIdentity later reads these same bytes back to prove the root belongs to
            // id.
            using(var writer=new Windows.Storage.Streams.DataWriter())
            {
                writer.WriteBytes(Encoding.UTF8.GetBytes(id));
                info.Context=writer.DetachBuffer();
            }
            Windows.Storage.Provider.StorageProviderSyncRootManager.Register(info);
        }
        /// <summary>
        /// Ownership test with two parts. First, the registry value named by the current user's SID
        /// must point to root, compared after Safety.Full and ignoring case. Second, the root's
        /// context read through cldapi must equal id. A missing key or value returns false before
        /// cldapi is called.
        /// </summary>
        public static bool Registered(string root, string id)
        {
            string rid = RegistrationId(id);
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager\" + rid + @"\UserSyncRoots"))
            {
                var value = key==null ? null : key.GetValue(WindowsIdentity.GetCurrent().User.Value) as string;
                if(value==null || !string.Equals(Safety.Full(value), Safety.Full(root), StringComparison.OrdinalIgnoreCase)) return false;
            }
            return RootIdentity(root)==id;
        }
        public static string RootIdentity(string root)
        {
            // A 64 KiB buffer receives the sync-root info of class 1; the context length is read
            // at offset 1052 and its bytes start at 1056.
            IntPtr buffer=Marshal.AllocHGlobal(65536);
            try
            {
                uint returned;Check(CfGetSyncRootInfoByPath(root,1,buffer,65536,out returned),"Nelze ověřit vlastníka cloudového kořene");
                // The length is rejected if it is negative, above 64000, or runs past the byte
                // count cldapi reported, so a short reply never reads unwritten buffer memory;
                // e.g. a length of 32 needs returned of at least 1088.
                int length=Marshal.ReadInt32(buffer,1052);if(length<0||length>64000||returned<1056+(uint)length)throw new IOException("Neplatná identita cloudového kořene.");
                byte[] data=new byte[length];Marshal.Copy(IntPtr.Add(buffer,1056),data,0,length);return Encoding.UTF8.GetString(data);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Unregisters only when Registered confirms both the path mapping and the stored context
        /// for this root and id.
        /// </summary>
        public static void UnregisterOwned(string root,string id) { if(!Registered(root,id))throw new IOException("Kořen nepatří tomuto pravidlu.");Windows.Storage.Provider.StorageProviderSyncRootManager.Unregister(RegistrationId(id)); }
        /// <summary>
        /// Creates one placeholder named name directly under parent, with identity as its file
        /// identity blob. Files get flag 2 (mark in sync). Folders get 2|1, which also disables
        /// on-demand population to match the AlwaysFull policy. All four timestamps are set to
        /// modified. Folders get size 0 and the directory attribute 0x10; files get the normal
        /// attribute 0x80.
        /// </summary>
        public static void Create(string parent, string name, string identity, long size, bool folder, DateTime modified)
        {
            ManagedSyncRemote.ValidateName(name);
            var bytes = Encoding.UTF8.GetBytes(identity);
            // The 4096-byte cap matches the cap Inspect applies when it reads an identity back.
            // The unmanaged copy lives only until CfCreatePlaceholders returns.
            if (bytes.Length > 4096) throw new IOException("Příliš velká identita placeholderu.");
            IntPtr idPtr = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, idPtr, bytes.Length);
                long time = modified.ToFileTimeUtc();
                var file = new Placeholder
                {
                    Name = name,Identity = idPtr,IdentityLength=(uint)bytes.Length,
                    Flags = (uint)(folder ? 2 | 1 : 2),
                    Metadata = new Metadata { Size = folder ? 0 : size, Basic = new BasicInfo { Creation=time, Write=time, Change=time, Access=time, Attributes=folder?0x10u:0x80u } }
                };
                var files = new[] { file };
                uint done;
                // Three checks are needed: the call's HRESULT, the per-entry Result that cldapi
                // writes back into the array element, and the processed count, because the call
                // can succeed as a whole while the single entry fails.
                Check(CfCreatePlaceholders(parent,files,1,0,out done),"Nelze vytvořit cloudový soubor " + name);
                Check(files[0].Result,"Vytvoření placeholderu selhalo");
                if (done != 1) throw new IOException("Windows nepotvrdil vytvoření placeholderu.");
            }
            finally { Marshal.FreeHGlobal(idPtr); }
        }
        /// <summary>
        /// Snapshot returned by Inspect. Placeholder, Folder, Partial and InSync first come from
        /// the attribute-tag state. For placeholders, OnDisk, Modified, Pin, InSync and Identity
        /// are then filled from the standard placeholder info. A non-placeholder keeps an empty
        /// Identity and zero numeric fields.
        /// </summary>
        public sealed class State { public bool Placeholder,InSync,Partial,Folder;public long OnDisk,Modified;public uint Pin;public string Identity=""; }
        public static State Inspect(string path)
        {
            // Opens with attribute-read access only, full sharing, and the backup-semantics and
            // open-reparse-point flags, so directories open too and the reparse point itself is
            // read rather than followed.
            using(var handle=CreateFile(path,0x80,7,IntPtr.Zero,3,0x02200000,IntPtr.Zero))
            {
                if(handle.IsInvalid)throw new IOException("Nelze přečíst stav cloudového souboru.",new Win32Exception(Marshal.GetLastWin32Error()));
                // Info class 9 returns the attributes and reparse tag pair that fills the 8-byte
                // AttributeTag.
                AttributeTag tag;if(!GetFileInformationByHandleEx(handle,9,out tag,8))throw new Win32Exception(Marshal.GetLastWin32Error());
                // The helper maps attributes and tag to state bits: uint.MaxValue means invalid, 1
                // placeholder, 0x08 in sync, 0x10 partial.
                uint placeholderState=CfGetPlaceholderStateFromAttributeTag(tag.Attributes,tag.Tag);
                bool placeholder=placeholderState!=uint.MaxValue&&(placeholderState&1)!=0;
                // Only a non-placeholder reparse point is unsupported.
                if((tag.Attributes&0x400)!=0&&!placeholder)throw new IOException("Cloudový kořen obsahuje nepodporovaný odkaz / junction.");
                var state=new State{Placeholder=placeholder,Folder=(tag.Attributes&0x10)!=0,Partial=(placeholderState&0x10)!=0,InSync=(placeholderState&0x08)!=0};
                if(!placeholder)return state;
                IntPtr info=Marshal.AllocHGlobal(8192);uint returned;
                try
                {
                    // Info class 1 is the standard placeholder info, read at fixed offsets:
                    // on-disk size at 0, the value stored as Modified at 16, pin state at 32,
                    // in-sync state at 36 (1 means in sync), identity length at 56, identity bytes
                    // from 60.
                    Check(CfGetPlaceholderInfo(handle.DangerousGetHandle(),1,info,8192,out returned),"Nelze přečíst metadata placeholderu");
                    state.OnDisk=Marshal.ReadInt64(info,0);state.Modified=Marshal.ReadInt64(info,16);state.Pin=(uint)Marshal.ReadInt32(info,32);state.InSync=Marshal.ReadInt32(info,36)==1;
                    // The identity is read only within the bytes cldapi reported; e.g. a 40-byte
                    // identity needs returned of at least 100.
                    int length=Marshal.ReadInt32(info,56);if(length<0||length>4096||returned<60+(uint)length)throw new IOException("Poškozená cloudová identita.");
                    byte[] data=new byte[length];Marshal.Copy(IntPtr.Add(info,60),data,0,length);state.Identity=Encoding.UTF8.GetString(data);return state;
                }
                finally { Marshal.FreeHGlobal(info); }
            }
        }
        /// <summary>
        /// Replaces a placeholder's identity, size and last-write time. Flags 1|2 ask cldapi to
        /// verify the file is still in sync and to mark it in sync; flag 4 is added to drop local
        /// data when dehydrate is set. Only Write is set in BasicInfo, so the other time fields and
        /// the attributes are zero.
        /// </summary>
        public static void Update(string path,string identity,long length,DateTime modified,bool dehydrate)
        {
            byte[] data=Encoding.UTF8.GetBytes(identity);IntPtr identityPtr=Marshal.AllocHGlobal(data.Length);
            IntPtr metaPtr=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Metadata)));
            try
            {
                Marshal.Copy(data,0,identityPtr,data.Length);
                var metadata=new Metadata{Size=length,Basic=new BasicInfo{Write=modified.ToFileTimeUtc()}};
                Marshal.StructureToPtr(metadata,metaPtr,false);
                // MetadataHandle opens with share mode 0, so this step fails while another opener
                // holds the file.
                using(var handle=MetadataHandle(path,0x00040000u))
                {
                    // A pinned file (pin state 1) is set to unpinned (2) for a dehydrating update
                    // only. The finally block restores pinned even when the update throws.
                    bool pinned=dehydrate&&Inspect(path).Pin==1;IntPtr raw=handle.DangerousGetHandle();
                if(pinned)Check(CfSetPinState(raw,2,0,IntPtr.Zero),"Nelze připravit aktualizaci připnutého souboru");
                try { Check(CfUpdatePlaceholder(raw,metaPtr,identityPtr,(uint)data.Length,IntPtr.Zero,0,3u|(dehydrate?4u:0u),IntPtr.Zero,IntPtr.Zero),"Cloudový soubor byl upravený nebo se právě používá; změna počká"); }
                finally { if(pinned)Check(CfSetPinState(raw,1,0,IntPtr.Zero),"Nelze obnovit připnutí souboru"); }
                }
            }
            finally { Marshal.FreeHGlobal(identityPtr);Marshal.FreeHGlobal(metaPtr); }
        }
        /// <summary>
        /// Stamps identity on a completed file under an exclusive protected handle. A plain file is
        /// converted to a placeholder and marked in sync (flag 1). An existing placeholder gets the
        /// new identity and is marked in sync (flag 2) with its metadata unchanged. Unlike
        /// MarkVerified, it does not read the content.
        /// </summary>
        public static void Mark(string path, string identity)
        {
            byte[] data = Encoding.UTF8.GetBytes(identity);IntPtr identityPtr = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, identityPtr, data.Length);
                using(var file=new ProtectedFile(path,true,false))
                {
                    var state=Inspect(path);
                    if (!state.Placeholder) Check(CfConvertToPlaceholder(file.Handle, identityPtr,(uint)data.Length,1,IntPtr.Zero,IntPtr.Zero), "Nelze označit dokončený soubor");
                    else Check(CfUpdatePlaceholder(file.Handle, IntPtr.Zero, identityPtr,(uint)data.Length, IntPtr.Zero, 0, 2, IntPtr.Zero, IntPtr.Zero), "Nelze potvrdit verzi placeholderu");
                }
            }
            finally { Marshal.FreeHGlobal(identityPtr); }
        }
        /// <summary>
        /// Does what Mark does, but first hashes the content through the protected handle. It
        /// returns false and leaves the file unchanged when the SHA-256 hex differs from
        /// expectedHash. The protected-handle reference keeps the Win32 handle valid while
        /// ReadProtected uses it and is released in finally.
        /// </summary>
        public static bool MarkVerified(string path,string identity,string expectedHash){
            using(var file=new ProtectedFile(path,true,false)){
                if(!CfReferenceProtectedHandle(file.Handle))throw new IOException("Soubor se právě používá.");
                try{
                    if(ReadProtected(CfGetWin32HandleFromProtectedHandle(file.Handle),null)!=expectedHash)return false;
                    byte[] data=Encoding.UTF8.GetBytes(identity);IntPtr identityPtr=Marshal.AllocHGlobal(data.Length);
                    try{Marshal.Copy(data,0,identityPtr,data.Length);var state=Inspect(path);
                    if(state.Placeholder)Check(CfUpdatePlaceholder(file.Handle,IntPtr.Zero,identityPtr,(uint)data.Length,IntPtr.Zero,0,2u,IntPtr.Zero,IntPtr.Zero),"Nelze potvrdit dokončenou verzi");
                    else Check(CfConvertToPlaceholder(file.Handle,identityPtr,(uint)data.Length,1,IntPtr.Zero,IntPtr.Zero),"Nelze převést dokončený soubor na placeholder");
                    return true;}finally{Marshal.FreeHGlobal(identityPtr);}
                }finally{CfReleaseProtectedHandle(file.Handle);}
            }
        }
        /// <summary>
        /// Deletes a placeholder only while it is still in sync and still carries identity. A
        /// partial file goes through a metadata-only handle. A full file is first copied to
        /// recovery while it is hashed, and it is deleted only when that hash equals verifiedHash.
        /// The recovery file stays on disk in both outcomes.
        /// </summary>
        public static void RemoveUnchanged(string path,string identity,string verifiedHash,string recovery)
        {
            // A partial/sparse full placeholder must be cleared without
            // opening its logical range as ordinary content. Otherwise
            // Windows logically hydrates all remaining bytes before the
            // follow-up disposition delete can run.
            if(Inspect(path).Partial){using(var metadataOnly=MetadataHandle(path,0x00010000))
            {
                var fresh=Inspect(path); // Recheck under the reparse guard.
                if(!fresh.Placeholder||!fresh.InSync||!fresh.Partial||fresh.Identity!=identity)throw new IOException("Stav souboru se změnil; odstranění se automaticky zopakuje.");
                // Info class 4 sets the delete disposition; the file is removed once its handles
                // close, here at the end of the using block.
                int delete=1;if(!SetFileInformationByHandle(metadataOnly.DangerousGetHandle(),4,ref delete,4))throw new IOException("Odstranění cloudových metadat počká.",new Win32Exception(Marshal.GetLastWin32Error()));
            }return;}
            // Exclusive protected open with delete access; the state check below runs while this
            // handle is held.
            using(var file=new ProtectedFile(path,true,true))
            {
                if(!CfReferenceProtectedHandle(file.Handle))throw new IOException("Soubor se právě používá.");
                try
                {
                    var guarded=Inspect(path);
                    if(!guarded.Placeholder||!guarded.InSync||guarded.Identity!=identity)throw new IOException("Místní změna byla zachována; mazání se zopakuje.");
                    IntPtr raw=CfGetWin32HandleFromProtectedHandle(file.Handle);
                    // If the file has become partial since the first Inspect, no content is read,
                    // and deletion rests on the in-sync and identity checks alone.
                    if(!guarded.Partial)
                    {
                        // FileMode.CreateNew throws if recovery already exists, so an earlier copy
                        // is never overwritten; Flush(true) puts the copy on disk before deletion
                        // is requested.
                        string current;using(var output=new FileStream(recovery,FileMode.CreateNew,FileAccess.Write,FileShare.None)){current=ReadProtected(raw,output);output.Flush(true);}
                        // An empty verifiedHash always refuses to delete a full file.
                        if(string.IsNullOrEmpty(verifiedHash)||current!=verifiedHash)throw new IOException("Místní obsah neodpovídá ověřené kopii; zachován v recovery.");
                    }
                    int delete=1;if(!SetFileInformationByHandle(raw,4,ref delete,4))throw new IOException("Smazání místní kopie počká.",new Win32Exception(Marshal.GetLastWin32Error()));
                }finally{CfReleaseProtectedHandle(file.Handle);}
            }
        }
        /// <summary>
        /// Adds attribute-read access to the requested rights. It opens with no sharing and the
        /// same backup and reparse-point flags as Inspect; on failure the handle is disposed and
        /// the Win32 error wrapped. RemoveUnchanged passes 0x00010000, the standard delete right
        /// that the disposition call needs.
        /// </summary>
        private static Microsoft.Win32.SafeHandles.SafeFileHandle MetadataHandle(string path,uint access){
            var handle=CreateFile(path,access|0x80,0,IntPtr.Zero,3,0x02200000,IntPtr.Zero);
            if(handle.IsInvalid){handle.Dispose();throw new IOException("Soubor se právě používá; změna metadat počká.",new Win32Exception(Marshal.GetLastWin32Error()));}
            return handle;
        }
        /// <summary>
        /// Turns a fully local placeholder back into a normal file. Non-placeholders are left
        /// alone, and partial ones are refused before any protected handle is opened.
        /// </summary>
        public static void RevertResident(string path)
        {
            State state=Inspect(path);
            if(!state.Placeholder)return;
            if(state.Partial)throw new IOException("Soubor nemá všechna data místně.");
            using(var file=new ProtectedFile(path,true,false))
                Check(CfRevertPlaceholder(file.Handle,0,IntPtr.Zero),"Nelze odpojit tento soubor bez ztráty dat");
        }
        /// <summary>
        /// Hashes the whole file with SHA-256 using overlapped reads at explicit offsets in 1 MiB
        /// chunks, copies each chunk to output when one is given, and returns lowercase hex. For a
        /// 2.5 MiB file the loop reads 1 MiB, 1 MiB and 0.5 MiB, then finalises. A zero-byte read
        /// before size is reached throws EndOfStreamException. The buffer stays pinned and the
        /// OVERLAPPED stays in unmanaged memory for the whole loop.
        /// </summary>
        private static string ReadProtected(IntPtr raw,FileStream output){long size;if(!GetFileSizeEx(raw,out size))throw new Win32Exception(Marshal.GetLastWin32Error());byte[] buffer=new byte[1024*1024];var pin=GCHandle.Alloc(buffer,GCHandleType.Pinned);IntPtr overlapped=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(System.Threading.NativeOverlapped)));
            // Setting the low bit of the event handle keeps each completion from being queued to
            // an I/O completion port. Error 997 (I/O pending) is expected, and GetOverlappedResult
            // then waits for the read to finish.
            try{using(var evt=new System.Threading.EventWaitHandle(false,System.Threading.EventResetMode.ManualReset))using(var sha=SHA256.Create()){for(long p=0;p<size;){evt.Reset();var ov=new System.Threading.NativeOverlapped{OffsetLow=unchecked((int)p),OffsetHigh=unchecked((int)(p>>32)),EventHandle=new IntPtr(evt.SafeWaitHandle.DangerousGetHandle().ToInt64()|1)};Marshal.StructureToPtr(ov,overlapped,false);uint r;if(!ReadFile(raw,pin.AddrOfPinnedObject(),(uint)Math.Min(buffer.Length,size-p),out r,overlapped)&&Marshal.GetLastWin32Error()!=997)throw new Win32Exception(Marshal.GetLastWin32Error());if(!GetOverlappedResult(raw,overlapped,out r,true))throw new Win32Exception(Marshal.GetLastWin32Error());if(r==0)throw new EndOfStreamException();sha.TransformBlock(buffer,0,(int)r,null,0);if(output!=null)output.Write(buffer,0,(int)r);p+=r;}sha.TransformFinalBlock(new byte[0],0,0);return BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();}}
            finally{Marshal.FreeHGlobal(overlapped);pin.Free();}
        }
        /// <summary>
        /// Pins with state 1, then hydrates from offset 0 with length -1, meaning the rest of the
        /// file, through a non-exclusive protected handle with write access.
        /// </summary>
        public static void Pin(string path) { using (var file=new ProtectedFile(path,false)) {Check(CfSetPinState(file.Handle, 1, 0, IntPtr.Zero),"Nelze připnout soubor");Check(CfHydratePlaceholder(file.Handle, 0, -1, 0, IntPtr.Zero),"Soubor se nepodařilo stáhnout pro offline použití");}}
        /// <summary>
        /// Unpins with state 2 before dehydrating the whole file, through an exclusive protected
        /// handle.
        /// </summary>
        public static void Dehydrate(string path) { using (var file=new ProtectedFile(path,true)) {Check(CfSetPinState(file.Handle, 2, 0, IntPtr.Zero),"Nelze odepnout soubor");Check(CfDehydratePlaceholder(file.Handle, 0, -1, 0, IntPtr.Zero),"Uvolnění místa nebylo bezpečné; soubor zůstal místně");}}
        // Keep the OS's shared-open protection token alive for the full
        // sequence (CfReferenceProtectedHandle + Get* + mutation + release).
        public sealed class ProtectedFile : IDisposable { public IntPtr Handle; public ProtectedFile(string path,bool exclusive,bool delete=false){Check(CfOpenFileWithOplock(path,(delete?4u:2u)|(exclusive?1u:0u),out Handle),"Soubor je otevřený / nelze získat bezpečný přístup");} public void Dispose(){ if(Handle!=IntPtr.Zero){CfCloseHandle(Handle);Handle=IntPtr.Zero;}} }
        /// <summary>
        /// StdCall signature for the pointers stored in CallbackRegistration; info points to a
        /// CallbackInfo.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void Callback(IntPtr info,IntPtr parameters);
        [StructLayout(LayoutKind.Sequential)] private struct AttributeTag { public uint Attributes,Tag; }
        [StructLayout(LayoutKind.Sequential)] public struct CallbackRegistration { public int Type; public IntPtr Callback; }
        /// <summary>
        /// Field order and widths must match the native callback info exactly, because this struct
        /// is read from the pointer passed to Callback.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct CallbackInfo { public uint StructSize; public long Connection; public IntPtr Context,VolumeGuid,VolumeDos; public uint VolumeSerial; public long RootFileId; public IntPtr RootIdentity; public uint RootIdentityLength; public long FileId,FileSize; public IntPtr Identity; public uint IdentityLength; public IntPtr Path; public long Transfer; public byte Priority; public IntPtr Correlation,ProcessInfo; public long Request; }
        [StructLayout(LayoutKind.Sequential)] public struct OperationInfo { public uint Size; public int Type; public long Connection,Transfer; public IntPtr Correlation,SyncStatus; public long Request; }
        [StructLayout(LayoutKind.Sequential)] public struct TransferParameters { public uint Size,Padding,Flags; public int Status; public IntPtr Buffer; public long Offset,Length; }
        [StructLayout(LayoutKind.Sequential)] public struct BasicInfo { public long Creation,Access,Write,Change; public uint Attributes; }
        /// <summary>
        /// Marshalled with Marshal.StructureToPtr for CfUpdatePlaceholder and embedded in
        /// Placeholder, so its layout must match the native metadata struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct Metadata { public BasicInfo Basic; public long Size; }
        /// <summary>
        /// One entry for CfCreatePlaceholders. Name marshals as a wide-string pointer, and cldapi
        /// writes Result and Usn back, which is why the array parameter is marshalled In and Out.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] public struct Placeholder { [MarshalAs(UnmanagedType.LPWStr)] public string Name; public Metadata Metadata; public IntPtr Identity; public uint IdentityLength,Flags; public int Result; public long Usn; }
    }
}
