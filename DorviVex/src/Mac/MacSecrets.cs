/*
 * Reads and writes the scene assistant's key through the secret store of the running system, tried
 * in a fixed order: the Keychain on macOS, a DPAPI-encrypted file on Windows, secret-tool or a
 * private file on Linux, then the host hooks. The AssistantKey getter and setter walk that same
 * order and stop at the first store that applies. The static memory field is used only when no
 * store applies or the chosen store throws. Writing null or blank text removes the key from the
 * chosen store. SelfTest exercises the Keychain path with a throwaway entry under the same service
 * name.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using DorviVex.Core;

namespace DorviVex.Mac;

/// Keeps the scene assistant's key. macOS uses the Keychain. Windows uses
/// DPAPI (user scope). Linux uses the secret service (secret-tool) and
/// otherwise a file with mode 0600. Elsewhere a host hook may store it.
/// If none of these is available, the key is kept in memory only.
public static class MacSecrets
{
    /// <summary>
    /// The Keychain and secret-tool lookups both identify the single stored entry by this service
    /// and account pair, so changing either name leaves an already saved key unreachable.
    /// </summary>
    private const string Service = "DorviVex scene assistant";
    private const string Account = "anthropic-api-key";
    /// <summary>
    /// Serves reads only when no store applied or the store threw, and is set only on the same
    /// fallback path of the setter. It lasts for the life of the process.
    /// </summary>
    private static string? memory;

    /// Hooks for a host that brings its own secret store.
    public static Func<string?>? DeviceRead;
    /// <summary>
    /// Each hook is checked on its own. If DeviceRead is null, reads fall back to memory even when
    /// DeviceWrite is set.
    /// </summary>
    public static Action<string?>? DeviceWrite;

    public static string? AssistantKey
    {
        get
        {
            try
            {
                // Each platform branch returns directly. A null from a real store, meaning no key
                // is saved, is passed on as is and memory is not consulted.
                if (OperatingSystem.IsMacOS())
                    return Keychain.Find(Service, Account);

                if (OperatingSystem.IsWindows())
                    return WindowsStore.Read();
                if (HostOs.IsLinux)
                    return LinuxStore.Read();
                if (DeviceRead is not null)
                    return DeviceRead();
            }
            catch (Exception ex)
            {
                // A store failure is logged and the read falls back to the in-memory copy. That
                // copy is null unless an earlier write also fell back.
                AppLog.Warn("assistant", ex.Message);
            }
            return memory;
        }
        set
        {
            // Blank or whitespace-only input becomes null, which every store treats as delete. Any
            // other value is trimmed, so "  abc  " is stored as "abc".
            var clean = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            try
            {
                if (OperatingSystem.IsMacOS())
                {
                    Keychain.Store(Service, Account, clean);
                    // Returning here skips the memory assignment, so a successful store leaves
                    // memory holding whatever an earlier fallback put there.
                    return;
                }
                if (OperatingSystem.IsWindows())
                {
                    WindowsStore.Write(clean);
                    return;
                }
                if (HostOs.IsLinux)
                {
                    LinuxStore.Write(clean);
                    return;
                }
                if (DeviceWrite is not null)
                {
                    DeviceWrite(clean);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Store not available → memory only.
                AppLog.Warn("assistant", ex.Message);
            }
            // This is reached only when no branch returned, either because no store applies or
            // because the store threw.
            memory = clean;
        }
    }

    /// The security self-test writes one element of its own beside the key
    /// and removes it at once.
    public static string SelfTest()
    {
        // The probe gets a random tag: the first 8 of the 32 hex digits of a new GUID, appended to
        // a fixed prefix, so each run writes a different value.
        var probe = "dorvivex-" + Guid.NewGuid().ToString("N")[..8];
        // The probe uses its own account name under the same service, so the real key entry is not
        // touched. Storing null two lines later deletes the probe.
        Keychain.Store(Service, "selftest", probe);
        var back = Keychain.Find(Service, "selftest");
        Keychain.Store(Service, "selftest", null);
        // If the value read back differs from what was written, the test fails with an exception
        // instead of returning a result string.
        if (back != probe) throw new InvalidOperationException("valeur relue différente");
        // The summary gains an extra note when a lookup under the real Account finds a key.
        return "écriture, lecture et effacement d'un élément d'essai"
            + (Keychain.Find(Service, Account) is null ? "" : " ; une clé de l'assistant est déjà enregistrée");
    }

    /// Keychain Services against the default keychain, called natively
    /// through P/Invoke.
    private static class Keychain
    {
        private const string Sec = "/System/Library/Frameworks/Security.framework/Security";
        private const string Cf = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        /// <summary>
        /// This is the status the lookup returns when no item matches. Find turns it into null, and
        /// Store takes it as the signal to add a new item.
        /// </summary>
        private const int ErrItemNotFound = -25300;

        [DllImport(Sec)] private static extern int SecKeychainFindGenericPassword(
            IntPtr keychainOrArray, uint serviceNameLength, byte[] serviceName,
            uint accountNameLength, byte[] accountName,
            out uint passwordLength, out IntPtr passwordData, out IntPtr itemRef);
        [DllImport(Sec)] private static extern int SecKeychainAddGenericPassword(
            IntPtr keychain, uint serviceNameLength, byte[] serviceName,
            uint accountNameLength, byte[] accountName,
            uint passwordLength, byte[] passwordData, IntPtr itemRef);
        [DllImport(Sec)] private static extern int SecKeychainItemModifyAttributesAndData(
            IntPtr itemRef, IntPtr attrList, uint length, byte[] data);
        [DllImport(Sec)] private static extern int SecKeychainItemDelete(IntPtr itemRef);
        [DllImport(Sec)] private static extern int SecKeychainItemFreeContent(IntPtr attrList, IntPtr data);
        [DllImport(Cf)] private static extern void CFRelease(IntPtr cf);

        public static string? Find(string service, string account)
        {
            var s = Encoding.UTF8.GetBytes(service);
            var a = Encoding.UTF8.GetBytes(account);
            // Passing IntPtr.Zero searches the default keychain list. On success the call hands
            // back a password buffer and an item reference, and both must be released.
            var err = SecKeychainFindGenericPassword(IntPtr.Zero, (uint)s.Length, s, (uint)a.Length, a,
                out var length, out var data, out var item);
            if (err == ErrItemNotFound) return null;
            if (err != 0) throw new InvalidOperationException("Keychain " + err);
            try
            {
                // The bytes are copied into managed memory before the finally block frees the
                // native buffer.
                var bytes = new byte[length];
                Marshal.Copy(data, bytes, 0, (int)length);
                return Encoding.UTF8.GetString(bytes);
            }
            finally
            {
                // The buffer is freed and the item released in finally, so neither leaks even if
                // decoding throws.
                SecKeychainItemFreeContent(IntPtr.Zero, data);
                if (item != IntPtr.Zero) CFRelease(item);
            }
        }

        public static void Store(string service, string account, string? value)
        {
            var s = Encoding.UTF8.GetBytes(service);
            var a = Encoding.UTF8.GetBytes(account);
            // This lookup chooses between update, delete and add. Its password buffer is not
            // needed and is freed at once, while the item reference is kept for the modify or
            // delete call.
            var err = SecKeychainFindGenericPassword(IntPtr.Zero, (uint)s.Length, s, (uint)a.Length, a,
                out _, out var data, out var item);
            if (err == 0)
            {
                SecKeychainItemFreeContent(IntPtr.Zero, data);
                try
                {
                    // A null value deletes the existing item. Any other value replaces the item's
                    // data in place, and the attributes are left unchanged because no attribute
                    // list is passed.
                    err = value is null
                        ? SecKeychainItemDelete(item)
                        : SecKeychainItemModifyAttributesAndData(item, IntPtr.Zero, (uint)Encoding.UTF8.GetByteCount(value), Encoding.UTF8.GetBytes(value));
                }
                finally { CFRelease(item); }
            }
            else if (err == ErrItemNotFound)
            {
                if (value is null) return; // nothing to delete
                var bytes = Encoding.UTF8.GetBytes(value);
                err = SecKeychainAddGenericPassword(IntPtr.Zero, (uint)s.Length, s, (uint)a.Length, a, (uint)bytes.Length, bytes, IntPtr.Zero);
            }
            // A non-zero status from delete, modify, add or an unexpected lookup is thrown. The
            // AssistantKey setter catches it and keeps the key in memory only.
            if (err != 0) throw new InvalidOperationException("Keychain " + err);
        }
    }

    /// Windows: the key is kept in a file, encrypted with DPAPI for the
    /// current user.
    private static class WindowsStore
    {
        /// <summary>
        /// Protect and Unprotect must receive the same entropy bytes, or the stored file cannot be
        /// decrypted.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DorviVex scene assistant");

        private static string PathOf => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorviVex", "mac-assistant.key");

        public static string? Read()
        {
            // These OS checks guard the Windows-only ProtectedData calls: on other systems Read
            // gives null and Write does nothing.
            if (!OperatingSystem.IsWindows()) return null;
            if (!File.Exists(PathOf)) return null;
            // With CurrentUser scope, decryption works only for the same Windows user account. A
            // failure throws, and the getter falls back to memory.
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(PathOf), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }

        public static void Write(string? value)
        {
            if (!OperatingSystem.IsWindows()) return;
            // A null value removes the file instead of writing an empty encrypted one.
            if (value is null) { File.Delete(PathOf); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!);
            File.WriteAllBytes(PathOf, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
        }
    }

    /// Linux: secret service (secret-tool) first, otherwise a file with
    /// mode 0600 as fallback.
    private static class LinuxStore
    {
        /// <summary>
        /// Resolved once, on first use of the class: the first of these paths that exists. If none
        /// exists it is null, and every call goes straight to the file fallback.
        /// </summary>
        private static readonly string? Tool =
            new[] { "/usr/bin/secret-tool", "/bin/secret-tool", "/usr/local/bin/secret-tool" }
                .FirstOrDefault(File.Exists);

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorviVex", "assistant.key");

        /// <summary>
        /// Runs secret-tool with the given arguments, writes input to standard input when one is
        /// given, and returns the exit code with standard output.
        /// </summary>
        private static (int code, string output) Run(string? input, params string[] args)
        {
            var info = new System.Diagnostics.ProcessStartInfo(Tool!)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // ArgumentList passes each argument unchanged, so the service name with spaces stays a
            // single argument.
            foreach (var a in args) info.ArgumentList.Add(a);
            using var p = System.Diagnostics.Process.Start(info)
                          ?? throw new InvalidOperationException("secret-tool");
            if (input is not null) p.StandardInput.Write(input);
            // Standard input is closed even when there is no input, so the tool does not wait for
            // more.
            p.StandardInput.Close();
            var output = p.StandardOutput.ReadToEndAsync();
            // Standard error is read and discarded so its contents are not kept.
            p.StandardError.ReadToEndAsync();
            // If the process has not exited after 15 seconds it is killed and the call reports -1,
            // which callers treat as failure.
            if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return (-1, ""); }
            return (p.ExitCode, output.Result);
        }

        public static string? Read()
        {
            if (Tool is not null)
                try
                {
                    var (rc, output) = Run(null, "lookup", "service", Service, "account", Account);
                    // Only a zero exit code with non-blank output counts as found. Anything else,
                    // including an exception, falls through to the file.
                    if (rc == 0 && output.Trim().Length > 0) return output.Trim();
                }
                catch { }
            if (!File.Exists(FilePath)) return null;
            var value = File.ReadAllText(FilePath).Trim();
            // An existing file that is empty or holds only whitespace counts as no key.
            return value.Length > 0 ? value : null;
        }

        public static void Write(string? value)
        {
            if (value is null)
            {
                if (Tool is not null)
                    try { Run(null, "clear", "service", Service, "account", Account); } catch { }
                if (File.Exists(FilePath)) File.Delete(FilePath);
                return;
            }
            if (Tool is not null)
                try
                {
                    var (rc, _) = Run(value, "store", "--label=DorviVex", "service", Service, "account", Account);
                    if (rc == 0)
                    {
                        // After a successful secret-tool store the file copy is removed, so an
                        // older key cannot be read from it later.
                        if (File.Exists(FilePath)) File.Delete(FilePath);
                        return;
                    }
                }
                catch { }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The file is created empty and limited to owner read and write before the key is
            // written into it.
            File.WriteAllText(FilePath, "");
            File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.WriteAllText(FilePath, value);
        }
    }
}
