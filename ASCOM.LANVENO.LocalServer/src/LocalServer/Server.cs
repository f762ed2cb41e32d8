/*
 * Runs as a COM local server for the types marked with ServedClassNameAttribute. Given /register
 * or /unregister, it enters or removes each served type in the Camera profile and with COM, then
 * returns. Otherwise it registers a class object per type and waits on ExitEvent while a
 * background thread runs GCWatch. Served objects report their lifetime through
 * IncrementObjectCount and DecrementObjectCount, and then call ExitIf, which sets ExitEvent at
 * zero. After that, Main revokes the class objects, stops the watcher and invokes each hardware
 * class's static Dispose.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using ASCOM.LocalServer;
using ASCOM.Utilities;
using Com;

namespace ASCOM.LANVENO.Camera.LocalServer
{
    /// <summary>
    /// The local server's start. /register and /unregister enter or remove the served classes in the
    /// ASCOM profile and with COM; any other start serves them until the last object is released.
    /// </summary>
    public static class Server
    {
        /// <summary>
        /// Main resets this before serving and blocks on it; only ExitIf sets it.
        /// </summary>
        private static readonly ManualResetEventSlim ExitEvent = new ManualResetEventSlim();
        /// <summary>
        /// Live object count, changed only through Interlocked; ExitIf reads it to decide when
        /// serving ends.
        /// </summary>
        private static int _objects;

        public static int Main(string[] args)
        {
            // Only attributes declared on the type itself count (inherit false); all three modes
            // use this same list.
            var served = Types().Where(t => t.IsDefined(typeof(ServedClassNameAttribute), false)).ToArray();
            // Only the first argument matters, compared case-insensitively, so "/REGISTER" also
            // registers; no argument or any other one falls through to serving.
            switch (args.FirstOrDefault()?.ToLowerInvariant())
            {
                case "/register":
                case "-register":
                    foreach (var type in served)
                    {
                        // A fresh Camera profile per type is disposed right after use; the ProgId
                        // is the key and the attribute's DisplayName is the shown name.
                        using (var profile = new Profile { DeviceType = "Camera" })
                            profile.Register(ProgId(type), type.GetCustomAttribute<ServedClassNameAttribute>().DisplayName);
                        ComRuntime.RegisterClass(ProgId(type), type.GUID);
                    }
                    return 0;
                case "/unregister":
                case "-unregister":
                    foreach (var type in served)
                    {
                        using (var profile = new Profile { DeviceType = "Camera" })
                            profile.Unregister(ProgId(type));
                        ComRuntime.UnregisterClass(ProgId(type));
                    }
                    return 0;
            }

            ExitEvent.Reset();
            // One cookie per served type is kept so the same registrations can be revoked later;
            // each activation builds a new instance through the parameterless constructor.
            var cookies = served.Select(type => ComRuntime.RegisterClassObject(type.GUID, () => Activator.CreateInstance(type))).ToList();
            using (var stop = new CancellationTokenSource())
            {
                // Background, so this thread cannot keep the process alive if Main leaves early;
                // it stops when the token is cancelled.
                var gcWatch = new Thread(() => new GarbageCollection(1000).GCWatch(stop.Token)) { IsBackground = true };
                gcWatch.Start();
                // Blocks until ExitIf finds no live objects.
                ExitEvent.Wait();
                cookies.ForEach(ComRuntime.RevokeClassObject);
                stop.Cancel();
                // Join waits for the watcher to end before the token source is disposed at the end
                // of the using block.
                gcWatch.Join();
            }

            // Runs only on the serving path; hardware types without a static Dispose are skipped
            // by the null-conditional call.
            foreach (var type in Types().Where(t => t.IsDefined(typeof(HardwareClassAttribute), false)))
                type.GetMethod("Dispose", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.Invoke(null, null);
            return 0;
        }

        /// <summary>
        /// The types of this assembly that load: where WPF is missing (Mono), the views do not.
        /// </summary>
        private static Type[] Types()
        {
            try
            {
                return typeof(Server).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Keeps the types that did load; the failed ones come back as null entries.
                return ex.Types.Where(t => t != null).ToArray();
            }
        }

        /// <summary>
        /// The ProgIdAttribute value if present, otherwise the type's full name; register and
        /// unregister both use this, so the keys match.
        /// </summary>
        private static string ProgId(Type type) => type.GetCustomAttribute<ProgIdAttribute>()?.Value ?? type.FullName;

        public static void IncrementObjectCount() => Interlocked.Increment(ref _objects);

        public static void DecrementObjectCount() => Interlocked.Decrement(ref _objects);

        /// <summary>
        /// Ends serving once no object is left.
        /// </summary>
        public static void ExitIf()
        {
            // Read without a lock; callers decrement first and then call this, and a count at or
            // below zero releases Main.
            if (_objects <= 0)
                ExitEvent.Set();
        }
    }
}
