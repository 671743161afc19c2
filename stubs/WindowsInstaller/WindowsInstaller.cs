// Stand-in for the Windows Installer engine and SfxCA, the host that runs a DTF custom action.
// It calls DTF's own CustomActionProxy as SfxCA does, and answers each Session call that comes
// back through the remoting function from one in-memory session: a property table and a log.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Deployment.WindowsInstaller;

namespace WindowsInstaller
{
    public unsafe class InstallerSession
    {
        private const int SessionHandle = 1;
        private static InstallerSession current;
        private static readonly IntPtr responseBuffer = Marshal.AllocHGlobal(8 * IntPtr.Size);
        private static IntPtr responseString;

        private readonly Dictionary<int, string[]> records = new Dictionary<int, string[]>();
        private int nextHandle = SessionHandle + 1;

        public readonly SortedDictionary<string, string> Properties = new SortedDictionary<string, string>(StringComparer.Ordinal);
        public readonly List<string> Log = new List<string>();
        public Action<string> OnLog = line => { };

        private static readonly MethodInfo invoke = typeof(Session).Assembly
            .GetType("Microsoft.Deployment.WindowsInstaller.CustomActionProxy")
            .GetMethod("InvokeCustomAction", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

        public ActionResult Run(string action)
        {
            current = this;
            var remote = (IntPtr)(delegate* unmanaged<int, IntPtr, IntPtr*, void>)&Remote;
            string entryPoint = "ProcIDInstallerCustomActions!ProcIDInstallerCustomActions.CustomActions." + action;
            return (ActionResult)(int)invoke.Invoke(null, new object[] { SessionHandle, entryPoint, remote });
        }

        // Each request and response field: an int32 VARTYPE, then the value at offset IntPtr.Size.
        private static int Int(IntPtr request, int field) => Marshal.ReadInt32(request, field * 2 * IntPtr.Size + IntPtr.Size);

        private static string String(IntPtr request, int field) =>
            Marshal.PtrToStringUni(Marshal.ReadIntPtr(request, field * 2 * IntPtr.Size + IntPtr.Size));

        [UnmanagedCallersOnly]
        private static void Remote(int functionId, IntPtr request, IntPtr* response)
        {
            Marshal.FreeHGlobal(responseString);
            responseString = IntPtr.Zero;
            new Span<byte>((void*)responseBuffer, 8 * IntPtr.Size).Clear();
            int result = current.Call(functionId, request);
            Marshal.WriteInt32(responseBuffer, 3);
            Marshal.WriteInt32(responseBuffer, IntPtr.Size, result);
            if (responseString != IntPtr.Zero)
            {
                Marshal.WriteInt32(responseBuffer, 2 * IntPtr.Size, 31);
                Marshal.WriteIntPtr(responseBuffer, 3 * IntPtr.Size, responseString);
            }
            *response = responseBuffer;
        }

        private int Call(int functionId, IntPtr request)
        {
            switch (functionId)
            {
                // Closing a handle that is not open still returns success here, whereas Windows
                // Installer returns ERROR_INVALID_HANDLE.
                case 1: // MsiCloseHandle(handle)
                    records.Remove(Int(request, 0));
                    return 0;
                case 2: // MsiCreateRecord(fieldCount)
                    records[nextHandle] = new string[Int(request, 0) + 1];
                    return nextHandle++;
                // Answers false for every mode asked, whereas Windows Installer reports the
                // session's actual state, such as scheduled or rollback.
                case 17: // MsiGetMode(session, mode): an immediate action
                    return 0;
                case 18: // MsiGetProperty(session, name)
                    Properties.TryGetValue(String(request, 1), out string value);
                    responseString = Marshal.StringToHGlobalUni(value ?? "");
                    return 0;
                // Only field 0 of the record is logged and the message type is ignored, whereas
                // Windows Installer formats the record and acts on the type.
                case 22: // MsiProcessMessage(session, messageType, record)
                    string line = records[Int(request, 2)][0];
                    Log.Add(line);
                    OnLog(line);
                    return 0;
                case 25: // MsiRecordGetFieldCount(record)
                    return records[Int(request, 0)].Length - 1;
                case 32: // MsiRecordSetString(record, field, value)
                    records[Int(request, 0)][Int(request, 1)] = String(request, 2);
                    return 0;
                case 39: // MsiSetProperty(session, name, value)
                    Properties[String(request, 1)] = String(request, 2);
                    return 0;
                default:
                    return 120; // ERROR_CALL_NOT_IMPLEMENTED
            }
        }

        // dotnet run --project stubs/WindowsInstaller -- IsIntelProcessor IsLegacySupportedProcessor
        public static int Main(string[] actions)
        {
            var session = new InstallerSession { OnLog = Console.WriteLine };
            bool success = true;
            foreach (string action in actions)
            {
                ActionResult result = session.Run(action);
                Console.WriteLine($"{action}: {result}");
                success &= result == ActionResult.Success;
            }
            foreach (var property in session.Properties)
                Console.WriteLine($"{property.Key} = {property.Value}");
            return success ? 0 : 1;
        }
    }
}
