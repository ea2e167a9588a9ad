/*
 * Loads a native seed-to-key library at run time, binds its GenerateKeyEx export to a delegate,
 * and turns a seed byte array into a key byte array through it. The constructor loads the library
 * from the application folder when it is there, and SetDllPath can replace it later; until one
 * load succeeds, key generation throws. Dispose or the finalizer unloads the library and clears
 * the delegate, so calls after that throw instead of entering unloaded code.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace priveRia.Communication
{
    public class AesSeedKey : IDisposable
    {
        // Windows API declarations
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        // Delegate for the DLL function (WIN64)
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint GenerateKeyExDelegate(
            byte[] ipSeedArray,
            uint iSeedArraySize,
            uint iSecurityLevel,
            string ipVariant,
            byte[] iopKeyArray,
            uint iMaxKeyArraySize,
            out uint oActualKeyArraySize);

        private const string DllName = "EncryptSeedKey.dll";
        private IntPtr dllHandle = IntPtr.Zero;
        private GenerateKeyExDelegate generateFunc;

        public byte[] mcuRawData = new byte[32];

        public AesSeedKey()
        {
            // Try default path
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DllName);
            // A missing file is not an error here; the instance stays unloaded and
            // EncryptRawDataToBytes_Managed throws InvalidOperationException until SetDllPath
            // succeeds.
            if (File.Exists(path))
                LoadDll(path);
        }

        public void SetDllPath(string fullPath)
        {
            // Checked before FreeDll, so a wrong path leaves the library that is already loaded in
            // use.
            if (!File.Exists(fullPath))
                throw new FileNotFoundException("Dll not found.", fullPath);

            FreeDll();
            LoadDll(fullPath);
        }

        private void LoadDll(string path)
        {
            dllHandle = LoadLibrary(path);

            if (dllHandle == IntPtr.Zero)
            {
                int err = Marshal.GetLastWin32Error();
                // The process bitness is reported because a library built for the other
                // architecture cannot be loaded into this process.
                throw new Exception($"DLL could not be loaded: {path}. " +
                                    $"Win32Error={err} ({new Win32Exception(err).Message}). " +
                                    $"Is64BitProcess={Environment.Is64BitProcess}");
            }

            IntPtr funcAddr = GetProcAddress(dllHandle, "GenerateKeyEx");
            if (funcAddr == IntPtr.Zero)
                throw new Exception("Function not found: GenerateKeyEx");

            generateFunc = Marshal.GetDelegateForFunctionPointer<GenerateKeyExDelegate>(funcAddr);
        }

        // Managed byte[] API (raw binary)
        public byte[] EncryptRawDataToBytes_Managed(byte[] seed, uint securityLevel, string variant)
        {
            if (generateFunc == null)
                throw new InvalidOperationException("DLL not loaded or function not found");

            if (seed == null) throw new ArgumentNullException(nameof(seed));

            // The native function is told this 64-byte capacity through iMaxKeyArraySize, and the
            // key length comes back in actualLen.
            byte[] outBuf = new byte[64];

            uint ret = generateFunc(
                seed,
                (uint)seed.Length,
                securityLevel,
                variant,
                outBuf,
                (uint)outBuf.Length,
                out uint actualLen);
            if (ret != 0)
                throw new InvalidOperationException($"DLL error code: {ret}");

            // Only the first actualLen bytes are returned, e.g. actualLen 16 gives a 16-byte
            // array; a value above 64 makes Array.Copy throw ArgumentException.
            byte[] res = new byte[actualLen];
            Array.Copy(outBuf, res, actualLen);
            return res;
        }

        private void FreeDll()
        {
            if (dllHandle != IntPtr.Zero)
            {
                FreeLibrary(dllHandle);
                dllHandle = IntPtr.Zero;
                generateFunc = null;
            }
        }

        public void Dispose()
        {
            FreeDll();
            GC.SuppressFinalize(this);
        }

        ~AesSeedKey()
        {
            FreeDll();
        }
    }
}
