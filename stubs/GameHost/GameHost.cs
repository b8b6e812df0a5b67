// Stand-in for the game process and the BepInEx chainloader: lays out the game root, loads the plug-ins
// (a GameObject per plug-in, AddComponent => Awake), brings up Studio, the Character Maker or the Title
// screen, and runs the frame loop (Update, LateUpdate, coroutines, Camera.onPreCull) on its main thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace GameHost
{
    public sealed class Host
    {
        /// <summary>Plug-in assemblies in chainloader order: the mods first, KKMCP (which soft-depends on some) last.</summary>
        public static readonly string[] PluginAssemblies =
        {
            "Timeline", "KKPE", "KKABMX", "KK_MaterialEditor", "NodesConstraints", "KK_ObjImport", "LiquidWobbleMPB", "KKMCP",
        };

        private readonly Queue<Action> _pending = new Queue<Action>();
        private readonly ManualResetEvent _booted = new ManualResetEvent(false);
        private readonly List<GameObject> _plugins = new List<GameObject>();
        private volatile bool _stop;
        private Exception _bootError;
        private Thread _thread;

        public string Mode { get; private set; }
        public string GameRoot { get; private set; }

        /// <summary>Starts the game on its own main thread and returns once the plug-ins are loaded and the scene is up.</summary>
        public static Host Start(string mode, string gameRoot)
        {
            var host = new Host { GameRoot = Path.GetFullPath(gameRoot) };
            host._thread = new Thread(() => host.Run(mode)) { Name = "Unity main thread", IsBackground = true };
            host._thread.Start();
            host._booted.WaitOne();
            if (host._bootError != null) throw new InvalidOperationException("GameHost failed to boot", host._bootError);
            return host;
        }

        /// <summary>Switches scene the way the game does (title screen, Maker, Studio); runs on the main thread.</summary>
        public void Load(string mode)
        {
            var done = new ManualResetEvent(false);
            lock (_pending) _pending.Enqueue(() => { try { LoadScene(mode); } finally { done.Set(); } });
            done.WaitOne();
        }

        public void Stop()
        {
            _stop = true;
            if (_thread != null && Thread.CurrentThread != _thread) _thread.Join(5000);
        }

        private void Run(string mode)
        {
            try
            {
                Boot(mode);
            }
            catch (Exception ex)
            {
                _bootError = ex;
                _booted.Set();
                return;
            }
            _booted.Set();
            while (!_stop)
            {
                lock (_pending)
                    while (_pending.Count > 0) _pending.Dequeue()();
                EngineLoop.Tick();
                Thread.Sleep(5);
            }
            foreach (GameObject plugin in _plugins) UnityEngine.Object.Destroy(plugin);
        }

        private void Boot(string mode)
        {
            // The game's Mono runtime carries every code page (VMD files are Shift-JIS); .NET needs the provider registered.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            Directory.CreateDirectory(GameRoot);
            Directory.SetCurrentDirectory(GameRoot);
            LayOutInstall();
            Application.dataFolderName = DataFolder(mode);
            Directory.CreateDirectory(Application.dataPath);
            foreach (string name in PluginAssemblies) LoadPlugins(Assembly.Load(name));
            LoadScene(mode);
        }

        /// <summary>What an install ships beside the plug-ins: sample cards, the UserData folders, the MMDD mapping files.</summary>
        private void LayOutInstall()
        {
            foreach (string dir in new[] { "UserData/chara/female", "UserData/chara/male", "UserData/coordinate", "UserData/studio/scene", "UserData/studio/pose", "BepInEx/config", "BepInEx/plugins" })
                Directory.CreateDirectory(Path.Combine(GameRoot, dir));
            SampleCards.Write(GameRoot);
            string mmdd = Path.Combine(AppContext.BaseDirectory, "MMDD");
            if (!Directory.Exists(mmdd)) return;
            foreach (string file in Directory.GetFiles(mmdd, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(GameRoot, "BepInEx/plugins/Console/Lib", Path.GetRelativePath(mmdd, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        private void LoadPlugins(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.IsAbstract) continue;
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (meta == null) continue;
                var go = new GameObject(meta.GUID);
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent(type);
                _plugins.Add(go);
            }
        }

        private void LoadScene(string mode)
        {
            Application.dataFolderName = DataFolder(mode);
            switch (mode)
            {
                case "studio": GameScenes.LoadStudio(); break;
                case "maker": GameScenes.LoadMaker(1); break;
                case "title": GameScenes.LoadTitle(); break;
                default: throw new ArgumentException("mode must be studio, maker or title: " + mode);
            }
            Mode = mode;
        }

        private static string DataFolder(string mode)
        {
            return mode == "studio" ? "CharaStudio_Data" : "Koikatu_Data";
        }

        /// <summary>dotnet run --project stubs/GameHost -- [studio|maker|title] [--root DIR]; the game root defaults to the working directory.</summary>
        public static int Main(string[] args)
        {
            string mode = "studio", root = Directory.GetCurrentDirectory();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else mode = args[i];
            }
            Host host = Start(mode, root);
            Console.WriteLine("GameHost: " + mode + " is up in " + host.GameRoot + " (Ctrl+C to stop)");
            var quit = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => quit.Set();
            quit.WaitOne();
            host.Stop();
            return 0;
        }
    }
}
