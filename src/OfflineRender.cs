/*
 * Captures a camera's output frame by frame and writes it as OpenEXR or PNG image sequences and/or
 * an MP4 movie, either from the normal view or from a cubemap turned into an equirectangular 360
 * image. Awake builds the render elements and the 360 textures, Start configures elements and
 * timing, and OnEnable creates the fcAPI encoder contexts. Each frame then passes through
 * OnPreRender, OnRenderImage and OnPostRender, which after WaitForEndOfFrame calls SaveFrame or
 * SaveVRFrame. The Save property turns capture on or off at runtime and sets contexts and
 * Time.captureFramerate to match. GlobalFrameNumber, with StartFrame and EndFrame, decides which
 * frames are written, and movieLock_ is shared by the audio callback and ReleaseContexts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections;
using prinevia.FrameCapture;
using prinevia.runtime.Elements;

namespace prinevia.runtime
{
    /// <summary>
    /// Awake fetches the required Camera into cam_, and every callback below renders through it.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    [DisallowMultipleComponent]
    [AddComponentMenu("prinevia/Offline Render")]
    public class OfflineRender : MonoBehaviour
    {
        #region Exposed Properties
        /// <summary>
        /// CaptureFramerate is the fixed step for Application.targetFrameRate and
        /// Time.captureFramerate, the MP4 maximum frame rate, and the divisor that turns a frame
        /// number into a movie timestamp; e.g. at 60, frame 120 is stamped 2.0 seconds.
        /// </summary>
        [Header("Capture Settings")]
        [Tooltip("Capture Framerate.")]
        public int CaptureFramerate = 60;
        [Tooltip("Preview capture on display.")]
        public bool Preview;
        [SerializeField]
        public int Resolution = 2048;
        /// <summary>
        /// In 360 mode the per-element pre-render and image hooks are skipped, and frames are saved
        /// by SaveVRFrame instead of SaveFrame.
        /// </summary>
        public bool _360;

        public bool ShowProgressDialog = true;
        /// <summary>
        /// With Offscreen set, OnEnable renders the camera into a Width x Height half-float texture
        /// instead of the screen, and those sizes replace the camera's pixel size for EXR and movie
        /// output.
        /// </summary>
        public bool Offscreen;
        public int Width = 1920;
        public int Height = 1080;
        public bool CaptureUI;
        /// <summary>
        /// Tokens are expanded by OfflineRenderUtils.ParseString against the camera, and the
        /// directory is created on demand by each save path.
        /// </summary>
        [Tooltip("Valid tokens for paths and filenames are:\n${camera} - camera name.")]
        public string OutputPath;
        [Tooltip("Valid tokens for paths and filenames are:\n${camera} - camera name.")]
        public string OutputFilename = "${camera}";

        [Tooltip("Export to MP4.")]
        public bool MovieExport;
        /// <summary>
        /// RealtimeCapture skips image export, leaves Time.captureFramerate at 0 so time runs at
        /// wall-clock speed, and makes movie timestamps come from Time.unscaledTime.
        /// </summary>
        [Tooltip("When realtime capture is on, no image export will occur.")]
        public bool RealtimeCapture;

        [Tooltip("MP4 H264 bitrate")]
        public int VideoBitrate = 8192000;
        /// <summary>
        /// Negative values are clamped to 0 before being passed as max_active_tasks to both the EXR
        /// and the PNG context.
        /// </summary>
        [HideInInspector]
        [Tooltip("This option refers to the internal queue the OpenEXR saver uses to queue frames before saving. Use with care.")]
        public int MaximumQueue = 1;
        /// <summary>
        /// StartFrame and EndFrame are compared with GlobalFrameNumber in OnPostRender, and both
        /// bounds are inclusive, so 10 and 20 save eleven frames. When both are -1, Awake removes
        /// an existing progress controller.
        /// </summary>
        [Tooltip("Start frame. -1 causes this to be ignore.")]
        public int StartFrame = -1;
        [Tooltip("End frame. -1 causes this to be ignore.")]
        public int EndFrame = -1;
        [Tooltip("Image file format to use.")]
        public FileFormat Format;
        /// <summary>
        /// While playing and enabled, setting Save creates or releases the encoder contexts to
        /// match. Fixed-step timing is applied only for image capture without RealtimeCapture or
        /// MovieExport; any other case resets the frame rate to unthrottled and captureFramerate to
        /// 0.
        /// </summary>
        [ExposeProperty]
        public bool Save { get { return save_; } set {
                var old_save = save_;
                save_ = value;
                // In edit mode only the serialized flag changes, so the inspector can toggle it
                // without touching native contexts.
                if (Application.isEditor && !Application.isPlaying) return;
                if (!enabled) return;
                if (old_save != save_) InternalDebug("[OfflineRender] Save is now {0}{1}", save_ ? "on" : "off", save_ ? ", capture will start" : string.Empty);
                // contextCreated_ keeps the setter from creating contexts twice or releasing
                // contexts that were never created.
                if (!value && contextCreated_) ReleaseContexts();
                if (value && !contextCreated_) CreateContexts();
                // With MovieExport on, turning Save on still leaves Time.captureFramerate at 0, so
                // the game keeps running in real time while the movie records.
                if (!RealtimeCapture && !MovieExport && save_)
                {
                    Application.targetFrameRate = CaptureFramerate;
                    Time.captureFramerate = CaptureFramerate;
                } else
                {
                    Application.targetFrameRate = -1;
                    Time.captureFramerate = 0;
                }
            } }

        /// <summary>
        /// This is the backing field of Save. LateUpdate, OnPostRender, OnAudioFilterRead and
        /// SaveFrame read it directly, without the setter's side effects.
        /// </summary>
        [Tooltip("Saves the elements to disk.")]
        [HideInInspector]
        [SerializeField]
        private bool save_;

        /// <summary>
        /// With RelativeFrameNumbering on, SaveFrame names files and stamps movie frames with
        /// relativeFrameNumber_, which counts SaveFrame calls from 0 since Start, instead of
        /// GlobalFrameNumber.
        /// </summary>
        [Space(8f)]
        [Header("Frame Range Settings")]
        public bool RelativeFrameNumbering;
        #endregion
        /// <summary>
        /// Debug mode shows the buffer of RenderElements[IndexToDebug]. It keeps the progress
        /// controller from being added and still runs the end-of-frame step in OnPostRender when
        /// Save is off.
        /// </summary>
        [Header("Debug Settings")]
        [Tooltip("Debug mode. Set a target GameObject with a material to see the element.")]
        public bool Debug;
        /// <summary>
        /// OnGUI and OnRenderImage ignore indices at or beyond RenderElements.Count.
        /// </summary>
        [Tooltip("Element index to use on the debug mode.")]
        [Range(0, 20)]
        public uint IndexToDebug;
        [Tooltip("Prints debug info to Unity log.")]
        public bool DebugLog = true;

        /// <summary>
        /// This list is rebuilt in Awake from the type names in RenderElementsTypes.
        /// </summary>
        [HideInInspector]
        public List<IRenderElement> RenderElements = new List<IRenderElement>();
        /// <summary>
        /// These are full type names, which AddRenderElement matches by prefix against subclasses
        /// of BaseRenderElement.
        /// </summary>
        [HideInInspector]
        public List<string> RenderElementsTypes = new List<string>();



        // private stuff
        private Camera cam_;
        /// <summary>
        /// The value is captured in Start and restored in OnDestroy. Because the field is static,
        /// every instance shares it, and the last Start to run sets it.
        /// </summary>
        private static int _oldFrameRate = 0;
        private int relativeFrameNumber_ = 0;

        /// <summary>
        /// The counter counts OnPostRender passes while playing, starting at 0. Both save paths
        /// return while it is 0, so the first rendered frame is never written.
        /// </summary>
        [HideInInspector]
        public long GlobalFrameNumber = 0;
        
        /// <summary>
        /// This flag blocks a nested OnPostRender while the element post-render hooks are running.
        /// </summary>
        private bool _postRendering;

        private fcAPI.fcEXRContext ctx_;
        /// <summary>
        /// This texture exists only with Offscreen; OnGUI draws it for preview and OnDisable
        /// destroys it.
        /// </summary>
        private RenderTexture camTargetTexture_;

        /// <summary>
        /// It is created at the first movie frame from the beauty buffer's size and reused for
        /// every later frame.
        /// </summary>
        RenderTexture tempTarget_ = null;
        Shader equiShader_;
        /// <summary>
        /// Pass 0 of this material converts the cube to an equirect image, and passes 1 to 4 are
        /// the blit passes that GetPassName labels.
        /// </summary>
        Material equiMaterial_;



        private fcAPI.fcMP4Context movieContext_;
        private fcAPI.fcStream ostream_;
        /// <summary>
        /// CreateContexts sets this flag after building the MP4 context, and ReleaseContexts
        /// schedules movie teardown only when it and MovieExport are both set.
        /// </summary>
        private bool movieInit_;

        private fcAPI.fcPNGContext pngCtx_;
        private bool contextCreated_;
        // Held by the audio thread while it adds a frame and by ReleaseContexts while it destroys the movie.
        private readonly object movieLock_ = new object();
        /// <summary>
        /// The flag is raised around RenderToCubemap in SaveVRFrame, so OnPostRender calls caused
        /// by that render exit at once.
        /// </summary>
        private bool _rendering;

        private void Awake()
        {

            cam_ = GetComponent<Camera>();
            // Command buffers already on the camera are cleared, and the camera is then set to
            // produce depth and depth-normals textures every frame.
            cam_.RemoveAllCommandBuffers();
            cam_.depthTextureMode = DepthTextureMode.Depth | DepthTextureMode.DepthNormals;
            ClearRenderElements();
            // Elements are recreated from the stored type names, and AddRenderElement skips
            // unknown names with a warning.
            foreach (var elementType in RenderElementsTypes) AddRenderElement(elementType);

            // The 360 textures are allocated in every mode, not only when _360 is set.
            SetupCubemap();


            // The controller is looked up by type name. If it is missing, and this is a non-debug
            // fixed-step or offscreen capture with the dialog on, every loaded assembly is
            // searched for a type with that simple name, which is then added.
            var controller = GetComponent("OfflineRenderController");
            if (!controller)
            {
                if (!RealtimeCapture || Offscreen)
                    if (!Debug)
                        if (ShowProgressDialog)
                        {
                            var progressBarType = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.Name == "OfflineRenderController");
                            if (progressBarType != null)
                                gameObject.AddComponent(progressBarType);
                        }
            }
            
            // An existing controller is destroyed when the dialog is off, when capturing realtime
            // on screen, in debug, or when no frame range is set. controller still holds the
            // earlier lookup, so a controller added just above is not removed here.
            if (!ShowProgressDialog || (RealtimeCapture && !Offscreen) || (Debug) || (StartFrame == -1 && EndFrame == -1)) 
                if (controller) DestroyImmediate(controller);

            // The material built from this shader serves both the cube-to-equirect conversion and
            // the movie and PNG blit passes.
            equiShader_ = Shader.Find("prinevia/CubeToEqui");
            equiMaterial_ = new Material(equiShader_);
        }

        /// <summary>
        /// Runs on reset : ensures a default beauty RenderElement is present
        /// </summary>
        private void Reset()
        {
            // Only the type name is stored here; Awake turns it into an instance.
            if (RenderElements.Count == 0)
                RenderElementsTypes.Add(typeof(BeautyRenderElement).FullName);
        }

        private void Start()
        {
            // The current frame rate is saved for OnDestroy before being overridden.
            _oldFrameRate = Application.targetFrameRate;
            relativeFrameNumber_ = 0;
            // With Time.captureFramerate set, Time.deltaTime becomes a constant 1/CaptureFramerate
            // however long each frame takes to render.
            if (!RealtimeCapture)
            {
                Application.targetFrameRate = CaptureFramerate;
                Time.captureFramerate = CaptureFramerate;
            } else
                Time.captureFramerate = 0;

            

            // Only directional lights that cast shadows are passed on. Each element receives the
            // camera first and then every such light.
            var lights = FindObjectsOfType(typeof(Light)).OfType<Light>().Where(l => l.shadows != LightShadows.None && l.type == LightType.Directional).ToList();

            foreach (var element in RenderElements)
            {
                element.Setup(cam_);
                foreach (var light in lights)
                    element.Setup(light);
            }


            // This keeps the capture rendering when the player window loses focus.
            if (!Debug) Application.runInBackground = true;

            InternalDebug("[OfflineRender] Starting....");
            InternalDebug("[OfflineRender] Version {0}", Assembly.GetExecutingAssembly().GetName().Version);

            InternalDebug("[OfflineRender] Unity version {0}", Application.unityVersion);
            InternalDebug("[OfflineRender] Rendering path is {0}", cam_.actualRenderingPath);
            InternalDebug("[OfflineRender] Device {0}", SystemInfo.graphicsDeviceName);
            InternalDebug("[OfflineRender] Device type {0}", SystemInfo.graphicsDeviceType);
            InternalDebug("[OfflineRender] Color space {0}", QualitySettings.activeColorSpace);
        }

        /// <summary>
        /// Informational log lines go through here, while errors and warnings call Debug directly,
        /// so DebugLog silences only informational output.
        /// </summary>
        private void InternalDebug(string format, params object[] args)
        {
            if (DebugLog)
                UnityEngine.Debug.LogFormat(format, args);
        }

        /// <summary>
        /// The fixed capture rate is reapplied each frame while saving, so the fixed step holds
        /// even if it changed after the Save setter or OnEnable ran.
        /// </summary>
        private void LateUpdate()
        {
            if (RenderElements.Count == 0) return;
            if (!save_) return;

            if (!RealtimeCapture && Save)
                Time.captureFramerate = CaptureFramerate;
        }

        /// <summary>
        /// Contexts are released in OnDisable, which Unity calls before OnDestroy; this method
        /// restores the frame rate and lets each element clean up.
        /// </summary>
        private void OnDestroy()
        {
            Application.targetFrameRate = _oldFrameRate;
            foreach (var element in RenderElements)
                element.Cleanup();
        }

        /// <summary>
        /// In 360 mode the elements get no pre-render call, and only the cubemap render in
        /// SaveVRFrame is saved.
        /// </summary>
        private void OnPreRender()
        {
            if (_360) return;
            foreach (var element in RenderElements)
                element.ElementPreRender(cam_);
        }


        /// <summary>
        /// Unity calls this on its audio thread with interleaved samples, and data.Length passes
        /// the sample count summed over all channels.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            lock (movieLock_)
                if (save_ && MovieExport)
                    fcAPI.fcMP4AddAudioFrame(movieContext_, data, data.Length, -1);
        }

        /// <summary>
        /// The element post-render hooks run first. The save step then waits for WaitForEndOfFrame,
        /// so ElementAfterFrame and the save see the frame after everything, UI included, has
        /// drawn.
        /// </summary>
        private IEnumerator OnPostRender()
        {
            // During the cubemap render in SaveVRFrame, these extra post-render calls must neither
            // save nor advance the frame counter.
            if (_rendering) yield break;

            if (_postRendering) yield break;
            _postRendering = true;
            foreach (var element in RenderElements)
                element.ElementPostRender(cam_);

            _postRendering = false;
            if (save_ || Debug)
            {
                yield return new WaitForEndOfFrame();
                if (CaptureUI && !_360)
                    foreach (var element in RenderElements)
                        element.ElementAfterFrame(cam_);

                // A -1 bound is ignored. For example, StartFrame 100 with EndFrame -1 saves frame
                // 100 and every frame after it.
                if (save_)
                    if (StartFrame == -1 || GlobalFrameNumber >= StartFrame)
                        if (EndFrame == -1 || GlobalFrameNumber <= EndFrame)
                            if (_360)
                                SaveVRFrame();
                            else
                                SaveFrame();
            }
            // The counter advances on every pass that was not skipped, whether or not the frame
            // was saved, so file numbers follow rendered frames.
            if (Application.isPlaying)
                GlobalFrameNumber++;

        }



        private void OnGUI()
        {
            // Nothing is drawn unless this is a repaint event and Preview is on.
            if (!Event.current.type.Equals(EventType.Repaint) || !Preview) return;
            if (_360)
            {
                Graphics.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                Graphics.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), targetTexture_);
            }
            if (Offscreen && !Debug)
                Graphics.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), camTargetTexture_);

            // The bounds check on the unsigned index keeps the cast index inside the list.
            if (Debug && IndexToDebug < RenderElements.Count)
            {
                Graphics.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), RenderElements[(int)IndexToDebug].ElementFrameBuffer);
            }

        }

        private void OnRenderImage(RenderTexture src,RenderTexture dest)
        {
            if (!_360)
                foreach (var element in RenderElements)
                    element.ElementRenderImage(src, dest);

            // After the element hooks, the source is always copied to the destination, replacing
            // anything the elements wrote to dest.
            Graphics.Blit(src, dest);
            // In debug without preview or 360, the chosen element buffer is blitted with the
            // viewport shrunk to a quarter. The viewport is then reset to full for the next frame.
            if (!Debug || _360 || Preview) return;
            if (Debug && IndexToDebug < RenderElements.Count)
            {
                cam_.rect = new Rect(0, 0, .5f, .5f);
                Graphics.Blit(RenderElements[(int)IndexToDebug].ElementFrameBuffer, dest);
            }
            cam_.rect = new Rect(0, 0, 1, 1);
        }

        private void OnEnable()
        {
            // The encoder contexts are created on every enable, even when Save is off.
            CreateContexts();
            // Unlike the Save setter, this ignores save_ and sets the fixed step whenever neither
            // RealtimeCapture nor MovieExport is on.
            if (!RealtimeCapture && !MovieExport)
            {
                Time.captureFramerate = CaptureFramerate;
            } else
                Time.captureFramerate = 0;
            if (Offscreen)
            {
                if (Width <= 0 || Height <= 0)
                {
                    UnityEngine.Debug.LogError("[OfflineRender] Width and Height must be greater then 0.");
                    throw new ArgumentOutOfRangeException();
                }

                // ARGBHalf keeps colour values above 1, and the texture has a 24-bit depth buffer.
                camTargetTexture_ = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGBHalf);
                camTargetTexture_.Create();
                cam_.targetTexture = camTargetTexture_;

            }
        }

        

        private void OnDisable()
        {
            ReleaseContexts();
            Time.captureFramerate = 0;

            // The camera is pointed back at the screen before its offscreen texture is destroyed.
            if (Offscreen)
            {
                cam_.targetTexture = null;
                DestroyImmediate(camTargetTexture_);
            }
        }
        

        /// <summary>
        /// The EXR and PNG contexts are built every time. An MP4 context writing to
        /// &lt;path&gt;/&lt;filename&gt;.mp4 is added only with MovieExport, sized like saved
        /// frames: Width x Height when offscreen, the camera's pixel size otherwise, and Resolution
        /// x Resolution/2 in 360 mode, e.g. 4096x2048.
        /// </summary>
        private void CreateContexts()
        {
            fcAPI.fcExrConfig exrConfig = fcAPI.fcExrConfig.default_value;
            exrConfig.max_active_tasks = MaximumQueue >= 0 ? MaximumQueue : 0;
            ctx_ = fcAPI.fcExrCreateContext(ref exrConfig);


            // PNG
            fcAPI.fcPngConfig pngConfig = fcAPI.fcPngConfig.default_value;
            pngConfig.max_active_tasks = MaximumQueue >= 0 ? MaximumQueue : 0;
            pngCtx_ = fcAPI.fcPngCreateContext(ref pngConfig);

            // MOVIE
            if (MovieExport)
            {
                int w = Offscreen ? Width : cam_.pixelWidth;
                int h = Offscreen ? Height : cam_.pixelHeight;
                if (_360)
                {
                    w = Resolution;
                    h = Resolution / 2;
                }
                string path = OfflineRenderUtils.ParseString(OutputPath, cam_);
                string filename = OfflineRenderUtils.ParseString(OutputFilename, cam_);
                string filePath = Path.Combine(path, string.Format("{0}.mp4", filename));

                Directory.CreateDirectory(path);

                fcAPI.fcMP4Config mp4config = fcAPI.fcMP4Config.default_value;
                mp4config.video = true;
                mp4config.audio = true;
                mp4config.video_width = w;
                mp4config.video_height = h;
                mp4config.video_max_framerate = CaptureFramerate;
                mp4config.video_bitrate = VideoBitrate;
                mp4config.audio_bitrate = 64000;
                // The audio stream follows Unity's output sample rate and the channel count
                // reported by fcGetNumAudioChannels.
                mp4config.audio_sampling_rate = AudioSettings.outputSampleRate;
                mp4config.audio_num_channels = fcAPI.fcGetNumAudioChannels();
                movieContext_ = fcAPI.fcMP4CreateContext(ref mp4config);
                ostream_ = fcAPI.fcCreateFileStream(filePath);
                fcAPI.fcMP4AddOutputStream(movieContext_, ostream_);
                fcAPI.fcMP4DownloadCodecBegin();
                movieInit_ = true;
            }

            contextCreated_ = true;
        }

        private void ReleaseContexts()
        {
            contextCreated_ = false;

            // Image and movie teardown are wrapped in delegates, and both run inside one
            // fcAPI.fcGuard call.
            Action imageAction = delegate
            {
                fcAPI.fcExrDestroyContext(ctx_);
                ctx_.ptr = IntPtr.Zero;

                // PNG
                fcAPI.fcPngDestroyContext(pngCtx_);
                pngCtx_.ptr = IntPtr.Zero;
            };
            Action movieAction = delegate { };

            if (MovieExport && movieInit_)
            {
                movieAction = delegate
                {
                // ptr is zeroed after each destroy, so a later release skips the handle that is
                // already gone.
                lock (movieLock_)
                if (movieContext_.ptr != IntPtr.Zero)
                    {
                        fcAPI.fcMP4DestroyContext(movieContext_);
                        movieContext_.ptr = IntPtr.Zero;
                    }
                    if (ostream_.ptr != IntPtr.Zero)
                    {
                        fcAPI.fcDestroyStream(ostream_);
                        ostream_.ptr = IntPtr.Zero;
                    }
                };

            }

            fcAPI.fcGuard(delegate
            {
                imageAction();
                movieAction();
            });

        }
        
        private void SaveFrame()
        {
            // since this function fires before any other callback within a Unity frame, we need to check at least for one Render Element
            if (!save_ || RenderElements.Count == 0 || GlobalFrameNumber <= 0) return;

            string path = OfflineRenderUtils.ParseString(OutputPath, cam_);

            if (!Directory.Exists(path))
            { 
                Directory.CreateDirectory(path); 
            }

            string filename = OfflineRenderUtils.ParseString(OutputFilename, cam_);
            var number = RelativeFrameNumbering ? relativeFrameNumber_ : GlobalFrameNumber;
            // For example, filename Main with frame 42 gives Main_0042.exr. The 0000 format pads
            // to four digits, and longer numbers keep all their digits.
            var outputFile = Path.Combine(path, string.Format("{1}_{0:0000}.exr", number, filename));

            // Image export is skipped under RealtimeCapture or FileFormat.None, but the movie step
            // below still runs.
            if (!RealtimeCapture && Format != FileFormat.None)
            {
                // --------------
                // EXR
                // --------------
                int w = Offscreen ? Width : cam_.pixelWidth;
                int h = Offscreen ? Height : cam_.pixelHeight;
                switch (Format)
                {

                    // All elements write into the same EXR frame, opened by fcExrBeginFrame and
                    // closed by fcExrEndFrame, so one file holds every element.
                    case FileFormat.OpenEXR:
                        fcAPI.fcExrBeginFrame(ctx_, outputFile, w, h);
                        foreach (var element in RenderElements)
                            element.Save(ctx_);
                        fcAPI.fcExrEndFrame(ctx_);

                        break;
                    // Each element that has a buffer gets its own file, named like Main_<element
                    // name>_0042.png.
                    case FileFormat.PNG:
                        foreach (var element in RenderElements)
                            if (element.ElementFrameBuffer != null)
                            {
                                // --------------
                                // PNG
                                // --------------
                                var pngPath = Path.Combine(path, string.Format("{1}_{2}_{0:0000}.png", number, filename, element.Name));
                                var beauty = element is BeautyRenderElement;
                                // The beauty element is converted to 8-bit ARGB32 sRGB, while
                                // other elements keep their buffer's format.
                                var tempPng = new RenderTexture(element.ElementFrameBuffer.width,
                                                                element.ElementFrameBuffer.height,
                                                                element.ElementFrameBuffer.depth,
                                                                beauty? RenderTextureFormat.ARGB32 : element.ElementFrameBuffer.format,
                                                                RenderTextureReadWrite.sRGB);


                                // With CaptureUI, the beauty element goes through pass 3, which
                                // GetPassName labels as gamma and clamp. In every other case -1 is
                                // only logged, and a plain copy is made.
                                var pass = CaptureUI && beauty ? 3 : -1;
                                string passName = GetPassName(pass);
                                InternalDebug("[OfflineRender] Element {0} is using blit pass {1}:{2}", element.Name, pass, passName);

                                if (CaptureUI && beauty)
                                    Graphics.Blit(element.ElementFrameBuffer, tempPng, equiMaterial_, pass);
                                else
                                    Graphics.Blit(element.ElementFrameBuffer, tempPng);

                                // The flip flag is true for every non-beauty element, and for the
                                // beauty element only when its FlipY is set.
                                fcAPI.fcPngExportPixels(pngCtx_, pngPath, tempPng, !beauty || element.FlipY);
                                DestroyImmediate(tempPng);


                            }
                        break;
                }
            }

            if (MovieExport) // we only support one render element for exporting
            {
                // The movie uses the first BeautyRenderElement. If there is none, MovieExport is
                // switched off, so the error is logged only once.
                var element = RenderElements.FirstOrDefault(r => r is BeautyRenderElement);
                if (element == null)
                {
                    UnityEngine.Debug.LogError("[OfflineRender] Missing beauty, cannot create movie.");
                    MovieExport = false;
                } else
                {


                    // MP4
                    double time = Time.unscaledTime;
                    // Fixed-step or offscreen runs use synthetic timestamps of number /
                    // CaptureFramerate, e.g. frame 90 at 30 fps is 3.0 s. Realtime on-screen
                    // capture uses unscaled wall time.
                    if (!RealtimeCapture || Offscreen)
                    {
                        time = 1.0 / CaptureFramerate * number;
                    }

                    var tex = element.ElementFrameBuffer;
                    if (tex != null)
                    {

                        if (tempTarget_ == null)
                            tempTarget_ = new RenderTexture(tex.width, tex.height, tex.depth, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);

                        // Outside OpenGLCore and on screen, linear space picks 3 and gamma space
                        // picks 4. On OpenGLCore or offscreen, gamma space picks 1 and linear
                        // picks 2, and 2 falls back to 1 on OpenGLCore with CaptureUI.
                        int pass = SystemInfo.graphicsDeviceType != GraphicsDeviceType.OpenGLCore && !Offscreen
                            ? (QualitySettings.activeColorSpace != ColorSpace.Gamma ? 3 : 4)
                            : (QualitySettings.activeColorSpace == ColorSpace.Gamma ? 1 : 2);

                        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLCore && pass == 2 && CaptureUI)
                            pass = 1;

                        string passName = GetPassName(pass);
                        InternalDebug("[OfflineRender] Movie is using blit pass {0}:{1}", pass, passName);
                        // Passes 3 and 4 never run through the material: a plain Blit copies into
                        // the sRGB target. Only passes 1 and 2 use equiMaterial_.
                        if (pass > 2)
                        {
                            Graphics.Blit(tex, tempTarget_);
                        } else
                        {
                            Graphics.Blit(tex, tempTarget_, equiMaterial_, pass);
                        }

                        fcAPI.fcMP4AddVideoFramePixels(movieContext_, tempTarget_, time);

                    }


                }

            }


            // The counter counts every call that got past the early return, whether or not
            // anything was written.
            relativeFrameNumber_++;

        }

        /// <summary>
        /// The name appears only in log messages, and unknown passes, including -1, give an empty
        /// string.
        /// </summary>
        private static string GetPassName(int pass)
        {
            var passName = "";
            switch (pass)
            {
                case 1:
                    passName = "Flip.";
                    break;
                case 2:
                    passName = "Flip, apply gamma and clamp.";
                    break;
                case 3:
                    passName = "Apply gamma and clamp.";
                    break;
                case 4:
                    passName = "Clamp colors.";
                    break;
                default:
                    passName = "";
                    break;
            }

            return passName;
        }

        public void AddRenderElement(string element)
        {
            if (Debug)
                InternalDebug("[OfflineRender] Adding " + element);
            // Type.GetType resolves a plain full name only in the calling assembly or mscorlib,
            // while the search below scans every loaded assembly.
            if (RenderElements.Any(a => a.GetType() == Type.GetType(element))) return;

            // Matching is by prefix, so the first subclass in assembly order whose full name
            // begins with the string is chosen.
            var type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(domainAssembly => domainAssembly.GetTypes()).Where(assemblyType => assemblyType.IsSubclassOf(typeof(BaseRenderElement))).FirstOrDefault(c => c.FullName.StartsWith(element));
            if (type == null)
            {
                UnityEngine.Debug.LogWarningFormat("[OfflineRender] Could't create element of type: {0}", element);
                return;
            }
            // Activator.CreateInstance needs a parameterless constructor on the found type.
            var obj = Activator.CreateInstance(type) as IRenderElement;

            RenderElements.Add(obj);

        }

        public void ClearRenderElements()
        {
            RenderElements.Clear();
        }

        RenderTexture _cubetex;
        void SaveVRFrame()
        {
            // Unlike SaveFrame, this returns when OutputPath is empty, and it reads the Save
            // property instead of save_.
            if (string.IsNullOrEmpty(OutputPath) || !Save || GlobalFrameNumber <= 0) return;
            if (_cubetex == null) return;
            _rendering = true;
            // 63 is the face mask with bits 0 to 5 set, which renders all six cube faces.
            cam_.RenderToCubemap(_cubetex, 63);
            _rendering = false;
            equiMaterial_.SetTexture("_Cube", _cubetex);
            // Pass 0 fills the equirect target from the _Cube texture, and the black source only
            // drives the blit.
            Graphics.Blit(Texture2D.blackTexture, targetTexture_, equiMaterial_, 0);
            cam_.targetTexture = null;

            string path = OfflineRenderUtils.ParseString(OutputPath, cam_);

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            string filename = OfflineRenderUtils.ParseString(OutputFilename, cam_);
            // SaveVRFrame always uses the global number; RelativeFrameNumbering does not apply
            // here.
            var number = GlobalFrameNumber;
            var outputFile = Path.Combine(path, string.Format("{1}_{0:0000}.exr", number, filename));

            if (!RealtimeCapture && Format != FileFormat.None)
            {
                // --------------
                // EXR
                // --------------
                switch (Format)
                {

                    case FileFormat.OpenEXR:
                        // The EXR is Resolution x Resolution/2 and gets R, G, B and A layers from
                        // the equirect target.
                        fcAPI.fcExrBeginFrame(ctx_, outputFile, Resolution, Resolution / 2);
                        SaveSimple(ctx_, targetTexture_);
                        fcAPI.fcExrEndFrame(ctx_);

                        break;
                    case FileFormat.PNG:
                        // One PNG is written per frame with no element name, from the sRGB copy
                        // with flip on.
                        var pngPath = Path.Combine(path, string.Format("{1}_{0:0000}.png", number, filename));
                        Graphics.Blit(targetTexture_, movieTarget_);
                        fcAPI.fcPngExportPixels(pngCtx_, pngPath, movieTarget_, true);

                        break;

                }
            }

            if (MovieExport)
            {
                // MP4
                double time = Time.unscaledTime;
                // Only RealtimeCapture switches to wall time here, whatever Offscreen is set to.
                if (!RealtimeCapture)
                {
                    time = 1.0 / CaptureFramerate * number;
                }
                
                // Pass 1, which GetPassName labels as a flip, copies into movieTarget_ before the
                // frame is added to the movie.
                Graphics.Blit(targetTexture_, movieTarget_, equiMaterial_, 1);
                fcAPI.fcMP4AddVideoFramePixels(movieContext_, movieTarget_, time);

            }
        }
        RenderTexture targetTexture_;
        RenderTexture movieTarget_;

        /// <summary>
        /// All three 360 textures are allocated from Resolution: 2048 gives 512-pixel cube faces
        /// and two 2048x1024 targets. targetTexture_ is linear, for EXR; movieTarget_ is sRGB, for
        /// PNG and MP4.
        /// </summary>
        void SetupCubemap()
        {
            if (_cubetex)
                DestroyImmediate(_cubetex);

            _cubetex = new RenderTexture(Resolution / 4, Resolution / 4, 0, RenderTextureFormat.ARGBHalf);
            _cubetex.dimension = TextureDimension.Cube;
            _cubetex.autoGenerateMips = false;
            _cubetex.hideFlags = HideFlags.DontSave;
            
            targetTexture_ = new RenderTexture(Resolution, Resolution / 2, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            targetTexture_.enableRandomWrite = true;
            targetTexture_.Create();

            movieTarget_ = new RenderTexture(Resolution, Resolution / 2, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            movieTarget_.enableRandomWrite = true;
            movieTarget_.Create();

        }

        /// <summary>
        /// Layers are added up to the smaller of channels and the number of names, named R, G, B, A
        /// or from customNames. A base name adds a prefix, e.g. beauty.R. SaveVRFrame calls it only
        /// with the defaults.
        /// </summary>
        static void SaveSimple(fcAPI.fcEXRContext ctx, RenderTexture texture, int channels = 4, string baseChannelName = null, IList<string> customNames = null, bool flipY = true)
        {

            // Unity's object check returns here for a null or destroyed texture, without adding
            // any layers.
            if (!texture)
                return;

            // Create a local array of the maximum of four channel names passed in from the customNames list, or our default set of RGBA names.
            IEnumerable<string> names = new string[] { "R", "G", "B", "A" };
            if ((customNames ?? new List<string>()).Any())
                names = customNames;
            IList<string> channelNames = names.ToList();

            for (var i = 0; i < channels && i < channelNames.Count; i++)
            {
                fcAPI.fcExrAddLayerPixels(ctx, texture, i, string.IsNullOrEmpty(baseChannelName) ? channelNames[i] : baseChannelName + "." + channelNames[i], flipY);
            }
        }
    }

}
