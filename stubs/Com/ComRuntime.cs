// Stand-in for the COM runtime that a local server and its clients call: class registration, class objects, creation by ProgID.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Com
{
    // Class registration (ProgID to CLSID, as the registry holds it) is kept in
    // <application data>/COM/Classes/<ProgID>.txt. Class objects live in this process: a server
    // registers a factory for each CLSID, and a client of the same process asks for a ProgID, as COM
    // asks a running local server. Starting the server is left to the client.
    public static class ComRuntime
    {
        private const int ClassNotRegistered = unchecked((int)0x80040154);
        private const int ServerExecutionFailed = unchecked((int)0x80080005);
        private static readonly Dictionary<int, (Guid Clsid, Func<object> Factory)> ClassObjects = new Dictionary<int, (Guid, Func<object>)>();
        private static int _cookie;

        public static void RegisterClass(string progId, Guid clsid)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName(progId)));
            File.WriteAllText(FileName(progId), clsid.ToString("B"));
        }

        public static void UnregisterClass(string progId) => File.Delete(FileName(progId));

        private static Guid ClsidFromProgId(string progId) =>
            File.Exists(FileName(progId)) ? Guid.Parse(File.ReadAllText(FileName(progId))) : throw new COMException("Class not registered: " + progId, ClassNotRegistered);

        public static int RegisterClassObject(Guid clsid, Func<object> classFactory)
        {
            lock (ClassObjects)
            {
                ClassObjects[++_cookie] = (clsid, classFactory);
                Monitor.PulseAll(ClassObjects);
                return _cookie;
            }
        }

        public static void RevokeClassObject(int cookie)
        {
            lock (ClassObjects)
                ClassObjects.Remove(cookie);
        }

        // Waits up to timeoutMs for the server to register the class object, then has it create
        // an object.
        public static object CreateInstance(string progId, int timeoutMs = 30000)
        {
            var clsid = ClsidFromProgId(progId);
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            Func<object> factory;
            lock (ClassObjects)
                while ((factory = Find(clsid)) == null)
                    if (!Monitor.Wait(ClassObjects, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                        throw new COMException("Server execution failed: " + progId, ServerExecutionFailed);
            return factory();
        }

        private static Func<object> Find(Guid clsid)
        {
            foreach (var classObject in ClassObjects.Values)
                if (classObject.Clsid == clsid)
                    return classObject.Factory;
            return null;
        }

        private static string FileName(string progId) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "COM", "Classes", progId + ".txt");
    }
}
