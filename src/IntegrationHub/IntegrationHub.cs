/*
 * Wraps a native communication object in a managed class. The constructor copies embedded native
 * DLLs into a new per-instance temp folder, loads them, then creates the native handle that each
 * public method passes to the matching export. Callback delegates are kept in fields while native
 * code holds pointers to them. getInstance hands out one shared instance. deleteCommunication
 * frees the handle and clears that instance, and the finalizer frees a nonzero handle if the
 * object is collected without it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;

namespace IntegrationHub
{
    public class POSCommunication
    {
        private const string TokenDllName = "IntegrationHubCpp.dll";

        private static POSCommunication? _instance;

        private readonly nint _Communication;

        /// <summary>
        /// Runs at construction: a GUID in "N" format (32 hex digits, no dashes) names a new
        /// folder, so DLLs extracted by separate instances never share a path.
        /// </summary>
        private readonly string _nativeLibraryDirectory =
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Keeping the delegate in a field keeps it reachable by the garbage collector while native
        /// code may still call the function pointer marshalled from it.
        /// </summary>
        private SerialInCallback? _serialInCallback;

        private DeviceStateCallback? _deviceStateCallback;

        [DllImport(TokenDllName, EntryPoint = "createCommunication", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint createCommunication([MarshalAs(UnmanagedType.BStr)] string companyName);

        [DllImport(TokenDllName, EntryPoint = "deleteCommunication", CallingConvention = CallingConvention.Cdecl)]
        private static extern void deleteCommunication(nint communicationPtr);

        [DllImport(TokenDllName, EntryPoint = "reconnect", CallingConvention = CallingConvention.Cdecl)]
        private static extern void reconnect(nint communicationPtr);

        [DllImport(TokenDllName, EntryPoint = "getActiveDeviceIndex", CallingConvention = CallingConvention.Cdecl)]
        private static extern int getActiveDeviceIndex(nint communicationPtr);

        [DllImport(TokenDllName, EntryPoint = "sendBasket", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sendBasket(nint communicationPtr, [MarshalAs(UnmanagedType.BStr)] string jsonData);

        [DllImport(TokenDllName, EntryPoint = "sendPayment", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sendPayment(nint communicationPtr, [MarshalAs(UnmanagedType.BStr)] string jsonData);

        [DllImport(TokenDllName, EntryPoint = "getFiscalInfo", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string getFiscalInfo(nint communicationPtr);

        /// <summary>
        /// The callbacks use stdcall while every export above is declared cdecl, so each delegate
        /// must keep this attribute to match how the native side invokes it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SerialInCallback(int type, [MarshalAs(UnmanagedType.BStr)] string value);

        [DllImport(TokenDllName, EntryPoint = "setSerialInCallback", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setSerialInCallback(nint communicationPtr, [MarshalAs(UnmanagedType.FunctionPtr)] SerialInCallback callback);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DeviceStateCallback(bool isDeviceConnected, [MarshalAs(UnmanagedType.BStr)] string id);

        [DllImport(TokenDllName, EntryPoint = "setDeviceStateCallback", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setDeviceStateCallback(nint communicationPtr, [MarshalAs(UnmanagedType.FunctionPtr)] DeviceStateCallback callback);

        [DllImport("kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr LoadLibrary(string path);

        /// <summary>
        /// The resource name is the assembly's simple name, a dot, then the file name: assembly
        /// "IntegrationHub" and "zlib1.dll" give "IntegrationHub.zlib1.dll".
        /// </summary>
        private void LoadNativeLibrary(string name)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetName().Name + "." + name;

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new DllNotFoundException($"Could not find embedded resource '{resourceName}'");

                var tempPath = Path.Combine(_nativeLibraryDirectory, name);
                // FileMode.CreateNew throws an IOException if the file already exists, so one
                // instance can extract a given name only once.
                using (var fileStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    stream.CopyTo(fileStream);

                // Loading by full path puts the module into the process, so the DllImport
                // declarations naming the same file can bind to it.
                LoadLibrary(tempPath);
            }
        }

        public POSCommunication(string companyName)
        {
            // The three dependencies load before TokenDllName, so its imports can resolve against
            // modules already in the process.
            LoadNativeLibrary("libusb-1.0.dll");
            LoadNativeLibrary("libcrypto-3.dll");
            LoadNativeLibrary("zlib1.dll");
            LoadNativeLibrary(TokenDllName);
            // The handle is created only after all four libraries are loaded; every later call
            // reuses it.
            _Communication = createCommunication(companyName);
        }

        ~POSCommunication()
        {
            // A zero handle means no native object exists, so nothing is deleted.
            if (_Communication != 0)
                deleteCommunication(_Communication);
        }

        public int getActiveDeviceIndex()
        {
            return getActiveDeviceIndex(_Communication);
        }

        public int sendBasket(string jsonData)
        {
            return sendBasket(_Communication, jsonData);
        }

        public int sendPayment(string jsonData)
        {
            return sendPayment(_Communication, jsonData);
        }

        public string? getFiscalInfo()
        {
            return getFiscalInfo(_Communication);
        }

        public void setSerialInCallback(SerialInCallback callback)
        {
            _serialInCallback = callback;
            setSerialInCallback(_Communication, _serialInCallback);
        }


        /// <summary>
        /// Unlike setSerialInCallback, any exception during registration is only written to the
        /// console and not rethrown; the field is assigned before the native call.
        /// </summary>
        public void setDeviceStateCallback(DeviceStateCallback callback)
        {
            try
            {
                _deviceStateCallback = callback;
                setDeviceStateCallback(_Communication, _deviceStateCallback);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// companyName is used only when no instance exists; later calls return the existing object
        /// whatever name they pass.
        /// </summary>
        public static POSCommunication getInstance(string companyName)
        {
            if (_instance == null)
            {
                _instance = new POSCommunication(companyName);
            }

            return _instance;
        }
        public void deleteCommunication()
        {
            deleteCommunication(_Communication);
            // The finalizer is suppressed because the handle has just been freed here.
            GC.SuppressFinalize(this);
            // Clearing the shared instance makes the next getInstance build a new object with a
            // fresh temp folder.
            _instance = null;
        }
        public void reConnect()
        {
            reconnect(_Communication);
        }
    }
}
