/*
 * Persists one signed-in account per website as a generic Windows credential, whose blob holds the
 * account's JSON as UTF-8. Save writes the entry, Read turns it back into a StoredAccount or null,
 * and Clear removes it. All three use the one target name built in the constructor, so stores for
 * different websites never see each other's sign-in.
 */
using System.Runtime.InteropServices;
using System.Text;
using Obtalix.Core.Online;
using Serilog;

namespace Obtalix.Revit.App.Online
{
    // เก็บการเข้าสู่ระบบในที่เก็บรหัสผ่านของ Windows (Credential Manager) ผ่าน advapi32 ตรง ๆ
    // — ไม่ต้องพึ่งแพ็กเกจ NuGet เพิ่ม
    // โปรไฟล์ของผู้ใช้เป็นขอบเขต: ปิด-เปิด Revit ใหม่ยังอยู่ แต่บัญชีอื่นใน Windows ไม่เห็น
    public sealed class CredentialTokenStore : ITokenStore
    {
        /// <summary>
        /// These are numeric values from the Windows credential API: the generic credential type,
        /// local-machine persistence and ERROR_NOT_FOUND. Read and Clear treat ERROR_NOT_FOUND as
        /// "nothing stored" rather than as a failure.
        /// </summary>
        private const int CredTypeGeneric = 1;
        private const int CredPersistLocalMachine = 2;
        private const int ErrorNotFound = 1168;
        private readonly string _target;

        /// <summary>
        /// Authority is the host, plus the port only when it is not the scheme's default, so the
        /// same host on two ports gets two separate entries.
        /// </summary>
        public CredentialTokenStore(Uri website) => _target = "OBTALIX/Revit/" + website.Authority;

        public StoredAccount? Read()
        {
            if (!CredRead(_target, CredTypeGeneric, 0, out var handle))
            {
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorNotFound) Log.Warning("Online: could not read the stored sign-in (Win32 error {Error})", error);
                return null;
            }
            try
            {
                // The blob pointer refers to memory returned by CredRead, so the bytes are copied
                // out before finally releases it with CredFree. An empty blob reads as no account.
                var credential = Marshal.PtrToStructure<Credential>(handle);
                if (credential.CredentialBlobSize == 0) return null;
                var bytes = new byte[credential.CredentialBlobSize];
                Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
                return StoredAccount.FromJson(Encoding.UTF8.GetString(bytes));
            }
            finally { CredFree(handle); }
        }

        public void Save(StoredAccount account)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(account.ToJson());
            // The unmanaged buffer only has to live for the CredWrite call. It is freed in finally
            // whether the write succeeds or throws.
            nint blob = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, blob, bytes.Length);
                // CredWrite on an existing target replaces that entry. UserName shows the account
                // email in Credential Manager.
                var credential = new Credential
                {
                    Type = CredTypeGeneric,
                    TargetName = _target,
                    CredentialBlobSize = bytes.Length,
                    CredentialBlob = blob,
                    Persist = CredPersistLocalMachine,
                    UserName = account.Account.Email,
                };
                if (!CredWrite(ref credential, 0))
                    throw new InvalidOperationException($"บันทึกการเข้าสู่ระบบในเครื่องไม่สำเร็จ (Win32 error {Marshal.GetLastWin32Error()})");
            }
            finally { Marshal.FreeHGlobal(blob); }
        }

        public void Clear()
        {
            // Deleting a missing entry is not reported, so Clear is harmless when nobody is signed
            // in.
            if (!CredDelete(_target, CredTypeGeneric, 0) && Marshal.GetLastWin32Error() != ErrorNotFound)
                Log.Warning("Online: could not delete the stored sign-in (Win32 error {Error})", Marshal.GetLastWin32Error());
        }

        // Layout ตาม CREDENTIALW ของ advapi32 (LayoutKind.Sequential — ฟิลด์ตรงลำดับ C ทุกตัว)
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            /// <summary>
            /// Field order and types must match CREDENTIALW exactly. CharSet.Unicode marshals the
            /// string fields as UTF-16 pointers.
            /// </summary>
            public int Flags;
            public int Type;
            public string TargetName;
            public string? Comment;
            public long LastWritten;
            public int CredentialBlobSize;
            public nint CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public nint Attributes;
            public string? TargetAlias;
            public string? UserName;
        }

        /// <summary>
        /// SetLastError = true makes Marshal.GetLastWin32Error return the code set by these calls,
        /// which the methods above log or throw.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int flags, out nint credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref Credential credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
        private static extern void CredFree(nint buffer);
    }
}
