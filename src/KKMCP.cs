/*
 * Hosts an MCP server inside the game as a BepInEx plugin. Awake binds config entries and fills an
 * McpServer with tools: some are registered directly, and others go through TryRegisterExtension,
 * which skips any that fail to build. It then starts an HttpServer that passes requests to
 * McpServer.HandleRequest and serves a small health JSON. Code on other threads reaches Unity
 * through a static queue guarded by a lock, which Update drains every frame; the two RunOn helpers
 * block their caller until that work finishes or times out. Update also restarts a dead server,
 * and an optional dev flag auto-enters the character maker from the Title scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using KKMCP.Http;
using KKMCP.Mcp;
using KKMCP.Mcp.Tools;
using KKMCP.Mcp.Tools.Maker;
using KKMCP.Mcp.Tools.Maker.Extensions.MaterialEditor;
using KKMCP.Mcp.Tools.Studio;
using KKMCP.Mcp.Tools.Studio.Extensions.ABMX;
using KKMCP.Mcp.Tools.Studio.Extensions.KKPE;
using KKMCP.Mcp.Tools.Studio.Extensions.LiquidWobbleMPB;
using KKMCP.Mcp.Tools.Studio.Extensions.MaterialEditor;
using KKMCP.Mcp.Tools.Studio.Extensions.NodesConstraints;
using KKMCP.Mcp.Tools.Studio.Extensions.Timeline;
using KKMCP.Mcp.Tools.Studio.Extensions.Vmd;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using ChaCustom;
using Studio;

namespace KKMCP
{
    /// <summary>
    /// Soft dependencies only affect load order: when those plugins are installed BepInEx loads
    /// them before this one, and when they are missing this plugin still loads.
    /// </summary>
    [BepInPlugin(GUID, PluginName, Version)]
    [BepInDependency("org.njaecha.plugins.objimport", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Clo.LiquidWobbleMPB", BepInDependency.DependencyFlags.SoftDependency)]
    public class KKMCPPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// These three constants feed the BepInPlugin attribute above; Awake also logs Version.
        /// </summary>
        public const string GUID = "KKMCP";
        public const string PluginName = "KKMCP";
        public const string Version = "1.0.0";

        /// <summary>
        /// By default the server binds to loopback only, so it is reachable only from the local
        /// machine unless the config changes the address.
        /// </summary>
        private const string DefaultBindAddress = "127.0.0.1";
        private const int DefaultPort = 8765;

        /// <summary>
        /// Set in Awake. RunCoroutineOnMainThreadSync needs it to start coroutines and throws
        /// InvalidOperationException while it is null.
        /// </summary>
        internal static KKMCPPlugin Instance { get; private set; }
        /// <summary>
        /// Static copy of the base plugin logger, assigned in Awake, so the static helpers and
        /// BuildHealthBody can log.
        /// </summary>
        internal static ManualLogSource Logger;

        private ConfigEntry<string> _bindAddress;
        private ConfigEntry<int> _port;
        private ConfigEntry<bool> _enable;
        private ConfigEntry<bool> _enableScreenshot;
        private ConfigEntry<bool> _autoEnterMaker;
        private ConfigEntry<string> _autoEnterMakerSex;

        /// <summary>
        /// Null before the first start, after a failed start and after StopServer; Update's restart
        /// check only acts when this is non-null.
        /// </summary>
        private HttpServer _server;
        private McpServer _mcp;

        /// <summary>
        /// Makes auto-enter fire at most once per plugin lifetime, even if the Title scene loads
        /// again later.
        /// </summary>
        private bool _autoEnterTriggered;

        /// <summary>
        /// Shared between the threads that enqueue and the main thread that drains in Update; every
        /// access locks on the queue object itself.
        /// </summary>
        private static readonly Queue<Action> _mainThreadQueue = new Queue<Action>();

        /// <summary>
        /// Null actions are dropped silently. Others run on the next Update in the order they were
        /// enqueued.
        /// </summary>
        internal static void EnqueueMainThreadAction(Action action)
        {
            if (action == null) return;
            lock (_mainThreadQueue)
            {
                _mainThreadQueue.Enqueue(action);
            }
        }

        /// <summary>
        /// Runs func on the main thread and blocks the calling thread. Both the result and any
        /// exception are captured into locals of the closure, and the finally sets the event so the
        /// waiter wakes either way. With the default 5000 ms, if Update does not drain the queue
        /// within 5 seconds, the caller gets a TimeoutException.
        /// </summary>
        internal static T RunOnMainThreadSync<T>(Func<T> func, int timeoutMs = 5000)
        {
            if (func == null) throw new ArgumentNullException("func");

            T result = default(T);
            Exception error = null;

            using (var done = new ManualResetEvent(false))
            {
                EnqueueMainThreadAction(delegate
                {
                    try
                    {
                        result = func();
                    }
                    catch (Exception exception)
                    {
                        error = exception;
                    }
                    finally
                    {
                        done.Set();
                    }
                });

                // WaitOne returns false only when the timeout elapses before the queued delegate
                // sets the event.
                if (!done.WaitOne(timeoutMs))
                {
                    throw new TimeoutException("Main-thread action timed out after " + timeoutMs.ToString() + " ms");
                }
            }

            // An exception raised by func on the main thread is rethrown here, on the caller's
            // thread.
            if (error != null) throw error;
            return result;
        }

        /// <summary>
        /// Coroutine counterpart with a 30000 ms default. The event is set when the coroutine
        /// finishes or throws, not when it starts, so the caller stays blocked across every frame
        /// the coroutine yields. If the factory or StartCoroutine throws, the catch records the
        /// error and releases the caller at once.
        /// </summary>
        internal static void RunCoroutineOnMainThreadSync(Func<IEnumerator> coroutineFactory, int timeoutMs = 30000)
        {
            if (coroutineFactory == null) throw new ArgumentNullException("coroutineFactory");

            Exception error = null;
            using (var done = new ManualResetEvent(false))
            {
                EnqueueMainThreadAction(delegate
                {
                    try
                    {
                        var plugin = KKMCPPlugin.Instance;
                        if (plugin == null) throw new InvalidOperationException("KKMCPPlugin not initialised.");
                        // The factory runs on the main thread, so the enumerator is created there.
                        // The wrapper reports errors through the callback and signals done itself.
                        plugin.StartCoroutine(WrapCoroutineWithSignal(coroutineFactory(), done, delegate(Exception ex) { error = ex; }));
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                        done.Set();
                    }
                });

                if (!done.WaitOne(timeoutMs))
                {
                    throw new TimeoutException("Main-thread coroutine timed out after " + timeoutMs.ToString() + " ms");
                }
            }

            if (error != null) throw error;
        }

        /// <summary>
        /// C# does not allow a yield return inside a try block that has a catch. So MoveNext runs
        /// inside the try, and the value it produced is yielded outside it. Yielded values are
        /// passed through unchanged, so waits such as WaitForSeconds inside the inner coroutine
        /// still take effect.
        /// </summary>
        private static IEnumerator WrapCoroutineWithSignal(IEnumerator inner, ManualResetEvent done, Action<Exception> onError)
        {
            while (true)
            {
                bool moved;
                object current = null;
                try
                {
                    moved = inner.MoveNext();
                    if (moved) current = inner.Current;
                }
                catch (Exception ex)
                {
                    // The error is stored before done is set, so the blocked caller sees it as
                    // soon as it wakes.
                    onError(ex);
                    done.Set();
                    yield break;
                }
                if (!moved) break;
                yield return current;
            }
            // Reached only when the inner coroutine ends normally, that is when MoveNext returns
            // false.
            done.Set();
        }

        /// <summary>
        /// Order matters here: Instance and Logger come first so everything after can log; config
        /// entries are bound before they are read; and every tool is registered before StartServer,
        /// so the server never starts with a partial tool set.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;
            Logger.LogInfo("KKMCP v" + Version + " awaking");

            // Each entry is read at a different time. BindAddress and Port are read on every
            // StartServer. Enable is read at Awake and in every Update. EnableScreenshot and
            // AutoEnterMaker are read only in Awake, so changing them takes effect only on the
            // next launch.
            _bindAddress = Config.Bind("Server", "BindAddress", DefaultBindAddress,
                "IP address for the MCP HTTP server to bind to");
            _port = Config.Bind("Server", "Port", DefaultPort,
                "MCP HTTP server port number");
            _enable = Config.Bind("Server", "Enable", true,
                "Enable MCP HTTP server");
            _enableScreenshot = Config.Bind("Server", "EnableScreenshot", true,
                "Enable screenshot tools (studio_screenshot / maker_screenshot). "
                + "Disable to keep MCP clients from capturing the running game window — "
                + "the rest of the toolset stays available.");
            _autoEnterMaker = Config.Bind("Dev", "AutoEnterMaker", false,
                "When true, automatically transition from the Title screen to Character Maker by "
                + "invoking TitleScene.OnCustomFemale/OnCustomMale. For automated E2E testing; "
                + "leave off in normal use.");
            _autoEnterMakerSex = Config.Bind("Dev", "AutoEnterMakerSex", "female",
                "Character sex to create when AutoEnterMaker fires. 'female' or 'male'.");

            // onPreCull is a static event that fires before each camera culls, so body alpha
            // enforcement also runs per camera, not only once per frame in Update. OnDestroy
            // removes this handler.
            UnityEngine.Camera.onPreCull += OnCameraPreCull;

            // Tools passed straight to RegisterTool are always registered, and any exception they
            // throw is not caught in Awake.
            _mcp = new McpServer();
            _mcp.RegisterTool(new PingTool());
            _mcp.RegisterTool(new TreeTool());
            _mcp.RegisterTool(new AddItemTool());
            _mcp.RegisterTool(new DeleteObjectTool());
            _mcp.RegisterTool(new MoveObjectTool());
            _mcp.RegisterTool(new StudioLoadCharaTool());
            _mcp.RegisterTool(new StudioSaveSceneTool());
            _mcp.RegisterTool(new StudioLoadSceneTool());
            _mcp.RegisterTool(new StudioSetAnimeTool());
            _mcp.RegisterTool(new StudioAddLightTool());
            _mcp.RegisterTool(new StudioAddFolderTool());
            _mcp.RegisterTool(new StudioAddCameraTool());
            _mcp.RegisterTool(new StudioSetCameraTool());
            _mcp.RegisterTool(new StudioSetMapTool());
            _mcp.RegisterTool(new StudioLoadPoseTool());
            _mcp.RegisterTool(new StudioSetLightTool());
            _mcp.RegisterTool(new StudioSetKinematicModeTool());
            _mcp.RegisterTool(new StudioListBonesTool());
            _mcp.RegisterTool(new StudioSetBoneTool());
            _mcp.RegisterTool(new StudioSetFaceStateTool());
            _mcp.RegisterTool(new StudioSetItemColorTool());
            _mcp.RegisterTool(new StudioSetDofTool());
            _mcp.RegisterTool(new StudioSetBloomTool());
            _mcp.RegisterTool(new StudioSetFogTool());
            _mcp.RegisterTool(new StudioSetVignetteTool());
            _mcp.RegisterTool(new StudioSetSunShaftsTool());
            _mcp.RegisterTool(new StudioSetSsaoTool());
            _mcp.RegisterTool(new StudioGetSceneEffectsTool());
            _mcp.RegisterTool(new StudioInitSceneTool());
            _mcp.RegisterTool(new StudioObjectInfoTool());
            _mcp.RegisterTool(new StudioSaveCharaTool());
            _mcp.RegisterTool(new StudioAttachTool());
            _mcp.RegisterTool(new StudioDetachTool());
            _mcp.RegisterTool(new StudioDuplicateTool());
            _mcp.RegisterTool(new StudioUndoTool());
            _mcp.RegisterTool(new StudioRedoTool());
            _mcp.RegisterTool(new StudioGetEnvironmentTool());
            _mcp.RegisterTool(new StudioSetBackgroundTool());
            _mcp.RegisterTool(new StudioSetShadowTool());
            _mcp.RegisterTool(new StudioSetAmbientLightTool());
            _mcp.RegisterTool(new StudioCharaDetailGetTool());
            _mcp.RegisterTool(new StudioCharaSetJuiceTool());
            _mcp.RegisterTool(new StudioCharaSetSkinTool());
            _mcp.RegisterTool(new StudioCharaSetEyesTool());
            _mcp.RegisterTool(new StudioCharaSetCosmeticTool());
            _mcp.RegisterTool(new StudioCharaSetBodyShapeTool());
            _mcp.RegisterTool(new StudioSetVisibilityTool());
            _mcp.RegisterTool(new StudioSetEnabledTool());
            _mcp.RegisterTool(new StudioCharaReplaceTool());
            _mcp.RegisterTool(new StudioCharaSetClothesTool());
            _mcp.RegisterTool(new StudioCharaSetAccessoryVisibilityTool());
            _mcp.RegisterTool(new StudioCharaSetHandPoseTool());
            _mcp.RegisterTool(new StudioGetCameraTool());
            _mcp.RegisterTool(new StudioCameraPresetTool());
            _mcp.RegisterTool(new StudioCharaSetCoordinateTool());
            _mcp.RegisterTool(new StudioCharaLoadCoordinateTool());
            _mcp.RegisterTool(new StudioAnimeControlTool());
            _mcp.RegisterTool(new StudioRenameNodeTool());
            _mcp.RegisterTool(new StudioCharaSetLookTool());
            _mcp.RegisterTool(new StudioCharaSetExpressionTool());
            _mcp.RegisterTool(new StudioGetMapTool());
            _mcp.RegisterTool(new StudioItemAnimeTool());
            _mcp.RegisterTool(new StudioSavePoseTool());
            _mcp.RegisterTool(new StudioGetFaceStateTool());
            _mcp.RegisterTool(new StudioGetLookTool());
            _mcp.RegisterTool(new StudioGetHandPoseTool());
            _mcp.RegisterTool(new StudioGetAnimeTool());
            _mcp.RegisterTool(new StudioGetClothesStateTool());
            _mcp.RegisterTool(new StudioGetAccessoryVisibilityTool());
            _mcp.RegisterTool(new StudioGetKinematicStateTool());
            _mcp.RegisterTool(new StudioCharaSetAccessoryTool());
            _mcp.RegisterTool(new StudioCharaGetAccessoryBoundsTool());

            // Studio material editor enhancements
            TryRegisterExtension(() => new StudioSetCharaMaterialTool());
            // Each extension is constructed inside a lambda, so a failure to build or load it
            // surfaces inside TryRegisterExtension's try instead of aborting Awake.
            TryRegisterExtension(() => new StudioSetCharaMaterialTextureTool());
            TryRegisterExtension(() => new StudioSetCharaMaterialTextureTransformTool());
            TryRegisterExtension(() => new StudioSetCharaMaterialShaderTool());
            TryRegisterExtension(() => new StudioSetCharaMaterialRenderQueueTool());
            TryRegisterExtension(() => new StudioSetCharaRendererEnabledTool());
            TryRegisterExtension(() => new StudioListItemMaterialsTool());
            TryRegisterExtension(() => new StudioSetItemMaterialTool());
            TryRegisterExtension(() => new StudioSetItemMaterialShaderTool());
            TryRegisterExtension(() => new StudioLiquidWobbleTool());
            // These listing and export tools are registered unconditionally, alongside the
            // optional extension tools above.
            _mcp.RegisterTool(new StudioListCharaMaterialsTool());
            _mcp.RegisterTool(new StudioListCharaRenderersTool());
            _mcp.RegisterTool(new StudioExportCharaMaterialTextureTool());

            // Studio timeline keyframes
            TryRegisterExtension(() => new StudioTimelinePlaybackTool());
            TryRegisterExtension(() => new StudioTimelineListInterpolablesTool());
            TryRegisterExtension(() => new StudioTimelineToggleUiTool());
            TryRegisterExtension(() => new StudioTimelineSetDurationTool());
            TryRegisterExtension(() => new StudioTimelineSelectObjectTool());
            TryRegisterExtension(() => new StudioTimelineGetKeyframesTool());
            TryRegisterExtension(() => new StudioTimelineAddKeyframeTool());
            TryRegisterExtension(() => new StudioTimelineDeleteKeyframeTool());
            TryRegisterExtension(() => new StudioTimelineSetKeyframeTool());

            // Studio timeline advanced interpolables
            TryRegisterExtension(() => new StudioTimelineListInterpolableModelsTool());
            TryRegisterExtension(() => new StudioTimelineRegisterInterpolableTool());
            TryRegisterExtension(() => new StudioTimelineCaptureKeyframeTool());
            TryRegisterExtension(() => new StudioTimelineRemoveInterpolableTool());
            TryRegisterExtension(() => new StudioTimelineListAllKeyframesTool());

            // Studio nodes & constraints
            TryRegisterExtension(() => new StudioAddConstraintTool());
            TryRegisterExtension(() => new StudioListConstraintsTool());
            TryRegisterExtension(() => new StudioRemoveConstraintTool());

            // Studio KKPE
            TryRegisterExtension(() => new StudioKkpeStateTool());
            TryRegisterExtension(() => new StudioKkpeSetBoneTool());
            TryRegisterExtension(() => new StudioKkpeGetBlendShapesTool());
            TryRegisterExtension(() => new StudioKkpeSetBlendShapeTool());
            TryRegisterExtension(() => new StudioKkpeGetDynamicBonesTool());
            TryRegisterExtension(() => new StudioKkpeSetDynamicBoneTool());
            TryRegisterExtension(() => new StudioKkpeSetBoobsTool());

            // Studio ABMX
            TryRegisterExtension(() => new StudioAbmxStateTool());
            TryRegisterExtension(() => new StudioAbmxGetTool());
            TryRegisterExtension(() => new StudioAbmxSetTool());
            TryRegisterExtension(() => new StudioAbmxResetTool());

            // Studio VMD import
            _mcp.RegisterTool(new StudioVmdInfoTool());
            _mcp.RegisterTool(new StudioVmdListMappingsTool());
            TryRegisterExtension(() => new StudioVmdToTimelineTool());
            TryRegisterExtension(() => new StudioVmdCameraToTimelineTool());
            TryRegisterExtension(() => new StudioVmdMorphToTimelineTool());

            // Maker tools
            _mcp.RegisterTool(new MakerGetSliderMapTool());
            _mcp.RegisterTool(new MakerGetParamsTool());
            _mcp.RegisterTool(new MakerGetAccessoriesTool());

            // When EnableScreenshot is false, both screenshot tools stay out of the registry
            // entirely, while every other tool is still registered.
            if (_enableScreenshot.Value)
            {
                _mcp.RegisterTool(new MakerScreenshotTool());
                _mcp.RegisterTool(new StudioScreenshotTool());
            }
            else
            {
                Logger.LogInfo("Screenshot tools disabled by Server.EnableScreenshot=false.");
            }
            _mcp.RegisterTool(new MakerListPartsTool());
            _mcp.RegisterTool(new MakerGetThumbnailTool());
            _mcp.RegisterTool(new MakerSetFaceTool());
            _mcp.RegisterTool(new MakerSetBodyTool());
            _mcp.RegisterTool(new MakerSetHairTool());
            _mcp.RegisterTool(new MakerSetHairColorTool());
            _mcp.RegisterTool(new MakerSetEyeColorTool());
            _mcp.RegisterTool(new MakerSetEyesTool());
            _mcp.RegisterTool(new MakerGetExpressionTool());
            _mcp.RegisterTool(new MakerSetExpressionTool());
            _mcp.RegisterTool(new MakerSetSkinColorTool());
            _mcp.RegisterTool(new MakerSetPartTool());
            _mcp.RegisterTool(new MakerSetAccessoryTool());
            _mcp.RegisterTool(new MakerRemoveAccessoryTool());
            _mcp.RegisterTool(new MakerGetClothesTool());
            _mcp.RegisterTool(new MakerSetClothesTool());
            _mcp.RegisterTool(new MakerSetClothesStateTool());
            _mcp.RegisterTool(new MakerGetClothesMeshTool());
            _mcp.RegisterTool(new MakerDebugBotMaskTool());
            _mcp.RegisterTool(new MakerForceBodyAlphaMaskTool());
            _mcp.RegisterTool(new MakerSetClothesColorTool());
            _mcp.RegisterTool(new MakerLoadCoordinateTool());
            _mcp.RegisterTool(new MakerLoadCharaTool());
            _mcp.RegisterTool(new MakerSaveCharaTool());
            _mcp.RegisterTool(new MakerSaveCoordinateTool());
            _mcp.RegisterTool(new MakerSetCoordinateTypeTool());
            _mcp.RegisterTool(new MakerGetCameraTool());
            _mcp.RegisterTool(new MakerSetCameraTool());

            // Maker material editor tools
            _mcp.RegisterTool(new MakerListRenderersTool());
            _mcp.RegisterTool(new MakerListCharaMaterialsTool());
            _mcp.RegisterTool(new MakerExportCharaMaterialTextureTool());
            _mcp.RegisterTool(new MakerExportUvMapTool());
            TryRegisterExtension(() => new MakerSetRendererEnabledTool());
            TryRegisterExtension(() => new MakerSetCharaMaterialTool());
            TryRegisterExtension(() => new MakerSetCharaMaterialTextureTool());
            TryRegisterExtension(() => new MakerSetCharaMaterialShaderTool());
            TryRegisterExtension(() => new MakerSetCharaMaterialRenderQueueTool());
            TryRegisterExtension(() => new MakerSetCharaMaterialTextureTransformTool());
            // Referenced by its full name because its namespace is not among the using directives.
            TryRegisterExtension(() => new KKMCP.Mcp.Tools.Maker.Extensions.ObjImport.MakerImportObjTool());

            // If Enable is false at startup, _server stays null, and the restart check in Update
            // never starts it later.
            if (_enable.Value)
            {
                StartServer();
            }

            // Subscribes only when the flag is on. OnDestroy unsubscribes under the same
            // condition.
            if (_autoEnterMaker.Value)
            {
                SceneManager.sceneLoaded += OnSceneLoaded;
                Logger.LogWarning("Dev flag AutoEnterMaker is ON; the plugin will auto-click 'Character Maker' "
                                  + "when the Title scene appears.");
            }
        }

        /// <summary>
        /// Any exception from the factory or from RegisterTool is logged as a warning, and that
        /// tool is left out. A missing optional dependency therefore removes only the tools that
        /// need it.
        /// </summary>
        private void TryRegisterExtension(Func<ITool> factory)
        {
            try
            {
                var tool = factory();
                _mcp.RegisterTool(tool);
                Logger.LogInfo("Extension tool registered: " + tool.Name);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Extension tool skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs every frame. Queued cross-thread work runs first, then the MakerContext enforcement
        /// calls, then the liveness check on the server.
        /// </summary>
        private void Update()
        {
            DrainMainThreadQueue();
            MakerContext.EnforceBotForce();
            MakerContext.EnforceBodyAlphaForce();

            // When the worker thread has died, the server is torn down and a fresh one is built
            // from the current BindAddress and Port values.
            if (_enable.Value && _server != null && !_server.IsAlive)
            {
                Logger.LogWarning("HTTP worker thread is no longer alive. Restarting.");
                StopServer();
                StartServer();
            }
        }

        /// <summary>
        /// The lock is held while actions run, so other threads trying to enqueue wait until the
        /// drain ends. The lock is reentrant and the loop re-checks Count, so an action that
        /// enqueues another action from the main thread has it run in this same pass. For example,
        /// if A enqueues B, both run in this frame.
        /// </summary>
        private void DrainMainThreadQueue()
        {
            lock (_mainThreadQueue)
            {
                while (_mainThreadQueue.Count > 0)
                {
                    var action = _mainThreadQueue.Dequeue();
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        // One failing action is logged and does not stop the rest of the queue
                        // from draining.
                        Logger.LogError("Main-thread action error: " + ex);
                    }
                }
            }
        }

        /// <summary>
        /// On failure the error is logged as fatal, _server is cleared and the component is
        /// disabled, which stops Unity from calling Update on it. That also stops queue draining
        /// and the restart check.
        /// </summary>
        private void StartServer()
        {
            try
            {
                _server = new HttpServer(_bindAddress.Value, _port.Value, _mcp.HandleRequest, BuildHealthBody);
                _server.Start();
                Logger.LogInfo("MCP HTTP server started at " + _server.Prefix + "mcp");
            }
            catch (Exception ex)
            {
                Logger.LogFatal("Failed to start MCP HTTP server: " + ex.Message);
                _server = null;
                enabled = false;
            }
        }

        /// <summary>
        /// Builds a compact JSON object, for example
        /// {"server":"ok","maker":true,"studio":false,"hostGame":"KK"}. Each probe runs in its own
        /// try, and an exception leaves its flag false.
        /// </summary>
        private static string BuildHealthBody()
        {
            bool maker = false;
            try
            {
                var mk = CustomBase.Instance;
                // The maker counts as active only when its singleton exists and has a character
                // controller.
                maker = mk != null && mk.chaCtrl != null;
            }
            catch
            {
                // safe default
            }

            bool studio = false;
            try
            {
                studio = Studio.Studio.Instance != null;
            }
            catch
            {
                // safe default
            }

            var obj = new JObject
            {
                ["server"] = "ok",
                ["maker"] = maker,
                ["studio"] = studio,
                ["hostGame"] = "KK",
            };
            return obj.ToString(Formatting.None);
        }

        /// <summary>
        /// Exceptions from Stop are swallowed so that teardown and restart always reach the line
        /// that clears _server.
        /// </summary>
        private void StopServer()
        {
            if (_server != null)
            {
                try { _server.Stop(); } catch { }
                _server = null;
            }
        }

        private void OnDestroy()
        {
            // The null check covers the case where the entry was never bound. The unsubscribe
            // mirrors the conditional subscribe in Awake.
            if (_autoEnterMaker != null && _autoEnterMaker.Value)
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
            }
            UnityEngine.Camera.onPreCull -= OnCameraPreCull;
            StopServer();
        }

        /// <summary>
        /// Fires for every camera in the game, not only the maker camera.
        /// </summary>
        private void OnCameraPreCull(UnityEngine.Camera cam)
        {
            MakerContext.EnforceBodyAlphaForce();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The Value check keeps this handler inert if the flag is switched off at runtime; the
            // triggered flag limits it to a single run.
            if (!_autoEnterMaker.Value || _autoEnterTriggered) return;
            if (scene.name != "Title") return;
            _autoEnterTriggered = true;
            // The work runs as a coroutine so it can wait before touching the scene.
            StartCoroutine(AutoEnterMakerCoroutine());
        }

        /// <summary>
        /// Waits one second after the Title scene loads, then finds a type named TitleScene in any
        /// loaded assembly, locates a live instance of it and invokes its parameterless entry
        /// method through reflection. Every failure is logged as an error and stops the coroutine.
        /// </summary>
        private IEnumerator AutoEnterMakerCoroutine()
        {
            yield return new WaitForSeconds(1f);

            Type titleSceneType = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // GetType with a bare name matches only a type in the global namespace. The first
                // assembly that contains one wins.
                titleSceneType = asm.GetType("TitleScene");
                if (titleSceneType != null) break;
            }
            if (titleSceneType == null)
            {
                Logger.LogError("AutoEnterMaker: TitleScene type not found in loaded assemblies.");
                yield break;
            }

            // FindObjectOfType returns a loaded, active instance, or null if the scene has none
            // yet.
            UnityEngine.Object titleInstance = UnityEngine.Object.FindObjectOfType(titleSceneType);
            if (titleInstance == null)
            {
                Logger.LogError("AutoEnterMaker: no TitleScene MonoBehaviour in the Title scene.");
                yield break;
            }

            // The match is case-insensitive: "Male" or "MALE" select OnCustomMale, and any other
            // value, including a typo, falls back to OnCustomFemale.
            string methodName = string.Equals(_autoEnterMakerSex.Value, "male", StringComparison.OrdinalIgnoreCase)
                ? "OnCustomMale"
                : "OnCustomFemale";
            var invokeMethod = titleSceneType.GetMethod(methodName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance);
            if (invokeMethod == null)
            {
                Logger.LogError("AutoEnterMaker: TitleScene." + methodName + " not found.");
                yield break;
            }

            Logger.LogInfo("AutoEnterMaker: invoking TitleScene." + methodName + "() to enter Character Maker.");
            try
            {
                // Passing null arguments means the method must take no parameters. An exception
                // thrown inside the target arrives wrapped by reflection and is logged in full
                // through ToString.
                invokeMethod.Invoke(titleInstance, null);
            }
            catch (Exception ex)
            {
                Logger.LogError("AutoEnterMaker: invoke failed: " + ex);
            }
        }
    }
}
