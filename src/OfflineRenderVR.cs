/*
 * Captures the camera as equirectangular panoramas through the FrameCapture plugin, writing an EXR
 * or PNG sequence, an MP4, or both. SetupFromNormalOffline copies settings from the OfflineRender
 * component on the same object, rebuilds the plugin contexts and textures, disables that component
 * and starts the Capture coroutine. At the end of each frame inside the start/end window,
 * SaveFrame renders a cubemap and converts it with the CubeToEqui material. It then queues the
 * exports and issues them as render-thread plugin events. The static GlobalFrameNumber numbers the
 * frames, and OnAudioFilterRead feeds audio into the movie under _movieLock.
 */
#pragma warning disable 649
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using prinevia.FrameCapture;
using static prinevia.FrameCapture.fcAPI;
using prinevia.runtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>
/// VR-specific offline rendering, outputting equirectangular panoramas.
/// </summary>
[RequireComponent(typeof(OfflineRender)), DisallowMultipleComponent]
public class OfflineRenderVR : MonoBehaviour {

    #region Serialized Additional Fields
    /// <summary>
    /// Width of the panorama; its height is half and each cube face a quarter, so 2048 gives a
    /// 2048x1024 image from 512x512 faces.
    /// </summary>
    [HideInInspector, SerializeField] private int _resolution = 2048;
    [Header("Capture Settings")]
    [Tooltip("Capture Framerate."), HideInInspector, SerializeField]
    private int _captureFramerate = 30;
    [Tooltip("Output path."), HideInInspector, SerializeField]
    private string _outputPath;
    [Tooltip("Output name, without the extension."), HideInInspector, SerializeField]
    private string _outputFilename = "${camera}";
    [HideInInspector]
    [Tooltip("Start frame. -1 causes this to be ignore.")]
    public int StartFrame = -1;
    [HideInInspector]
    [Tooltip("End frame. -1 causes this to be ignore.")]
    public int EndFrame = -1;
    [HideInInspector, SerializeField]
    private int _maximumQueue = 1;
    #endregion Serialized Additional Fields
    
    #region Private Vars
    private RenderTexture _cubetex;
    private Shader _equiShader;
    private Material _equiMaterial;
    #endregion Private Vars
    
    #region Statics
    /// <summary>
    /// Static, so it is shared by every instance; Start resets it, SetupFromNormalOffline
    /// overwrites it and OnPostRender advances it.
    /// </summary>
    [NonSerialized, HideInInspector] public static long GlobalFrameNumber;
    #endregion Statics
    
    #region Serialized Vars
    [HideInInspector, SerializeField] public FileFormat _format;
    [HideInInspector, SerializeField] public bool Save;
    #endregion Serialized Vars

    /// <summary>
    /// True only around RenderToCubemap in SaveFrame, so OnPostRender calls in that window bump
    /// _face and leave the frame counter alone.
    /// </summary>
    private bool _rendering;
    private int _face;
    private Camera _cam;
    
    #region OpenEXR
    private fcEXRContext _ctx;
    private fcExrConfig _conf;
    #endregion OpenEXR
    
    #region MP4
    [HideInInspector, SerializeField] private bool _movieExport;
    private fcMP4Context _movieContext;
    private fcStream _ostream;
    /// <summary>
    /// Id returned by fcMP4AddVideoFrameTexture; it is passed back on the next frame and erased in
    /// ReleaseContexts.
    /// </summary>
    private int _movieCallback;
    #endregion MP4
    
    [HideInInspector, SerializeField] private bool _realtimeCapture;
    /// <summary>
    /// Set once the MP4 context exists, so ReleaseContexts only tears down movie objects that were
    /// created.
    /// </summary>
    private bool _movieInit;
    /// <summary>
    /// sRGB copy of the panorama used for PNG and movie output, while _targetTexture holds the
    /// linear result.
    /// </summary>
    private RenderTexture _movieTarget;
    private RenderTexture _targetTexture;
    [HideInInspector, SerializeField] private int _videoBitrate;
    private fcPNGContext _pngCtx;
    private Coroutine _startCoroutine;
    private OfflineRender _baseController;
    // Held by the audio thread while it adds a frame and by ReleaseContexts while it destroys the movie.
    private readonly object _movieLock = new object();
    
    #region Messages
    private void Awake() {
        _cam = GetComponent<Camera>();
        SetupCapture();
    }
    
    private void Start() {
        GlobalFrameNumber = 0;
    }

    private void OnEnable() {
        CreateContexts();
    }

    private void OnDisable() {
        ReleaseContexts();
    }

    /// <summary>
    /// Locks time to fixed steps so each rendered frame advances exactly one capture interval,
    /// except in realtime movie capture.
    /// </summary>
    private void LateUpdate() {
        if (!_realtimeCapture || !_movieExport) {
            Time.captureFramerate = _captureFramerate;
        }
    }
    
    /// <summary>
    /// Runs on the audio thread, so the add happens under _movieLock and only while saving with
    /// movie export enabled.
    /// </summary>
    private void OnAudioFilterRead(float[] data, int channels) {
        lock (_movieLock) {
            if (Save && _movieExport) {
                fcMP4AddAudioFrame(_movieContext, data, data.Length, -1d);
            }
        }
    }
   
    /// <summary>
    /// The frame counter only moves in play mode, and not for calls that arrive while the cubemap
    /// is being rendered.
    /// </summary>
    private IEnumerator OnPostRender() {
        if (_rendering) {
            _face++;
            yield break;
        }
        _face = 0;
        if (Application.isPlaying) {
            GlobalFrameNumber++;
        }
    }
    
    #endregion Messages
    
    #region Capture Calls
    /// <summary>
    /// A second call while the coroutine is running does nothing.
    /// </summary>
    public void StartCapture() {
        if (_startCoroutine == null)
            _startCoroutine = StartCoroutine(Capture());
    }

    public void StopCapture() {
        if (_startCoroutine != null) {
            StopCoroutine(_startCoroutine);
            _startCoroutine = null;
        }
    }
    #endregion Capture Calls
    
    #region Capturing
    /// <summary>
    /// Frames outside the window are skipped but the loop keeps waiting, so capture resumes if
    /// GlobalFrameNumber moves back into range.
    /// </summary>
    private IEnumerator Capture() {
        while (true) {
            yield return new WaitForEndOfFrame();
            if (Save) {
                if (StartFrame != -1 && GlobalFrameNumber < StartFrame) {
                    continue;
                }
                if (EndFrame != -1 && GlobalFrameNumber > EndFrame) {
                    continue;
                }
                SaveFrame();
            }    
        }
    }
    #endregion Capturing
    
    #region Cubemap Render
    
    /// <summary>
    /// Returns early with no output path, with Save off, or before the first counted frame.
    /// </summary>
    private void SaveFrame() {
        if (string.IsNullOrEmpty(_outputPath) || !Save) return;
        if (GlobalFrameNumber <= 0) return;
        _rendering = true;
        // Face mask 63 sets all six face bits.
        _cam.RenderToCubemap(_cubetex, 63);
        _rendering = false;
        _equiMaterial.SetTexture("_Cube", _cubetex);
        // Pass 0 of the material, with _Cube bound to the fresh cubemap, fills _targetTexture.
        Graphics.Blit(Texture2D.blackTexture, _targetTexture, _equiMaterial, 0);
        
        string path = OfflineRenderUtils.ParseString(_outputPath, _cam);
        string filename = OfflineRenderUtils.ParseString(_outputFilename, _cam);
        long number = GlobalFrameNumber;
        // With filename "cam" and frame 7 this gives cam_0007.exr; larger numbers simply widen, as
        // in cam_12345.exr.
        string outputFile = Path.Combine(path,$"{filename}_{number:0000}.exr");
        List<int> calls = new List<int>();

        // An image sequence is written unless realtime capture and movie export are both on.
        if (!_realtimeCapture || !_movieExport) {
            if (_format == FileFormat.OpenEXR) {
                int part = 0;
                int eflags = 0;
                calls.Add(fcExrBeginFrame(_ctx, outputFile, _resolution, _resolution/2, part));
                calls.AddRange(SaveSimple(_ctx, _targetTexture));
                calls.Add(fcExrEndFrame(_ctx, eflags));
            } else {
                string pngPath = Path.Combine(path,$"{filename}_{number:0000}.png");
                int convert = 0;
                // The blit pass depends on whether the project uses gamma or linear color space.
                Graphics.Blit(_targetTexture, _movieTarget, _equiMaterial, QualitySettings.activeColorSpace == ColorSpace.Gamma ? 4 : 3);
                // Issued at once, so the PNG is read before the movie blit below reuses the target.
                GL.IssuePluginEvent(fcGetRenderEventFunc(), fcPngExportTexture(_pngCtx, pngPath, _movieTarget, true, convert));
            }
        }

        if (_movieExport) {
            double time = Time.unscaledTime;
            if (!_realtimeCapture) {
                // Fixed-step timestamps: at 30 fps, frame 45 lands at 1.5 seconds.
                time = 1.0 / _captureFramerate * GlobalFrameNumber;
            }
            Graphics.Blit(_targetTexture, _movieTarget, _equiMaterial, QualitySettings.activeColorSpace == ColorSpace.Gamma ? 1 : 2);
            // The previous id is handed back so the plugin can reuse the deferred call.
            _movieCallback = fcMP4AddVideoFrameTexture(_movieContext, _movieTarget, time, _movieCallback);
            calls.Add(_movieCallback);
        }
        
        // The other export calls are only queued above; issuing them as plugin events runs them on
        // the render thread after the blits, in the order they were added.
        foreach (var c in calls) {
            GL.IssuePluginEvent(fcGetRenderEventFunc(), c);
        }
    }
    
    /// <summary>
    /// Queues one layer call per channel, capped by both channels and the number of names. Custom
    /// names replace R, G, B, A, so customNames {"X","Y"} yields two calls. A baseChannelName
    /// prefixes each name, as in "beauty.X". A missing texture yields no calls.
    /// </summary>
    protected static IEnumerable<int> SaveSimple(fcEXRContext ctx, RenderTexture texture, int channels = 4, string baseChannelName = null, IList<string> customNames = null, bool flipY = true) {
        if (!texture) return Enumerable.Empty<int>();
        IEnumerable<string> names = new []{"R", "G", "B", "A"};
        customNames = customNames ?? new List<string>();
        if (customNames.Any()) {
            names = customNames;
        }
        var channelNames = names.ToList();
        
        var calls = new List<int>();
        for (int i = 0; i < channels && i < channelNames.Count; i++) {
            int translation = 0;
            calls.Add(fcExrAddLayerTexture(ctx, texture, i, string.IsNullOrEmpty(baseChannelName) ? channelNames[i] : baseChannelName + "." + channelNames[i], translation, flipY));
        }
        return calls;
    }
    #endregion Cubemap Render
    
    #region Contexts
    /// <summary>
    /// Called from Awake: builds the textures and material, creates the output directory and keeps
    /// the player running unfocused so capture continues in the background.
    /// </summary>
    private void SetupCapture() {
        SetupCubemap();
        _equiShader = Shader.Find("prinevia/CubeToEqui");
        _equiMaterial = new Material(_equiShader);
        
        if (!string.IsNullOrEmpty(_outputPath)) {
            Directory.CreateDirectory(OfflineRenderUtils.ParseString(_outputPath, _cam));
        }

        Application.runInBackground = true;
    }

    /// <summary>
    /// Destroys any previous textures first, so calling it again after _resolution changes replaces
    /// them at the new size.
    /// </summary>
    private void SetupCubemap() {
        if (_cubetex) {
            DestroyImmediate(_cubetex);
        }
        if (_targetTexture) DestroyImmediate(_targetTexture);
        if (_movieTarget) DestroyImmediate(_movieTarget);

        _cubetex = new RenderTexture(_resolution/4, _resolution/4, 0, RenderTextureFormat.ARGBHalf) {
            dimension = TextureDimension.Cube,
            autoGenerateMips = false,
            hideFlags = HideFlags.DontSave
        };
        _targetTexture = new RenderTexture(_resolution, _resolution/2, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) {
            enableRandomWrite = true
        };
        _targetTexture.Create();
        
        _movieTarget = new RenderTexture(_resolution, _resolution/2, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) {
            enableRandomWrite = true
        };
        _movieTarget.Create();
    }
    
    /// <summary>
    /// Releasing first, then copying settings, lets CreateContexts and SetupCubemap rebuild with
    /// the new queue size, movie settings and resolution before capture starts.
    /// </summary>
    public void SetupFromNormalOffline(OfflineRender offlineRender) {
        // The contexts OnEnable created are released before they are created again below.
        ReleaseContexts();
        _baseController = offlineRender;
        _resolution = offlineRender.Resolution;
        _outputPath = offlineRender.OutputPath;
        _outputFilename = offlineRender.OutputFilename;
        _captureFramerate = offlineRender.CaptureFramerate;
        _maximumQueue = offlineRender.MaximumQueue;
        _conf.max_active_tasks = _maximumQueue;
        _format = offlineRender.Format;
        StartFrame = offlineRender.StartFrame;
        EndFrame = offlineRender.EndFrame;
        // Frame numbering continues from the base controller instead of restarting.
        GlobalFrameNumber = offlineRender.GlobalFrameNumber;
        Save = offlineRender.Save;
        _movieExport = offlineRender.MovieExport;
        _realtimeCapture = offlineRender.RealtimeCapture;
        _videoBitrate = offlineRender.VideoBitrate;
        if (!string.IsNullOrEmpty(_outputPath)) {
            Directory.CreateDirectory(OfflineRenderUtils.ParseString(_outputPath, _cam));
        }
        CreateContexts();
        SetupCubemap();
        offlineRender.enabled = false;
        StartCapture();
    }

    /// <summary>
    /// EXR and PNG contexts are always created; the MP4 context and its file stream, named after
    /// the filename with .mp4, exist only when movie export is on.
    /// </summary>
    private void CreateContexts() {

        var exrConfig = fcExrConfig.default_value;
        exrConfig.max_active_tasks = _maximumQueue >= 0 ? _maximumQueue : 0;
        _ctx = fcExrCreateContext(ref exrConfig);

        var pngConfig = fcPngConfig.default_value;
        pngConfig.max_active_tasks = _maximumQueue >= 0 ? _maximumQueue : 0;
        _pngCtx = fcPngCreateContext(ref pngConfig);

        if (_movieExport) {
            int w = _resolution;
            int h = _resolution / 2;
            string path = OfflineRenderUtils.ParseString(_outputPath, _cam);
            string filename = OfflineRenderUtils.ParseString(_outputFilename, _cam);
            string moviePath = Path.Combine(path, $"{filename}.mp4");
            Directory.CreateDirectory(path);

            fcMP4Config mp4Conf = fcMP4Config.default_value;
            mp4Conf.video = true;
            mp4Conf.audio = true;

            mp4Conf.video_width = w;
            mp4Conf.video_height = h;
            mp4Conf.video_max_framerate = _captureFramerate;
            mp4Conf.video_bitrate = _videoBitrate;
            mp4Conf.audio_bitrate = 64000;
            mp4Conf.audio_sampling_rate = AudioSettings.outputSampleRate;
            // Audio parameters come from Unity's output sample rate and the plugin's channel
            // count, matching what OnAudioFilterRead delivers.
            mp4Conf.audio_num_channels = fcGetNumAudioChannels();
            _movieContext = fcMP4CreateContext(ref mp4Conf);

            _ostream = fcCreateFileStream(moviePath);
            fcMP4AddOutputStream(_movieContext, _ostream);
            fcMP4DownloadCodecBegin();
            _movieInit = true;
        }
    }
    
    /// <summary>
    /// Pointers are zeroed after each destroy so the movie and stream checks below skip objects
    /// that are already gone.
    /// </summary>
    private void ReleaseContexts() {
        fcGuard(() => {
            fcExrDestroyContext(_ctx);
            _ctx.ptr = IntPtr.Zero;
            fcPngDestroyContext(_pngCtx);
            _pngCtx.ptr = IntPtr.Zero;
        });
        
        if (_movieExport && _movieInit) {
            fcGuard(() => {
                // The stored video call id is erased and reset to 0 before the context is
                // destroyed, so the next SaveFrame starts from a fresh id.
                fcEraseDeferredCall(_movieCallback);
                _movieCallback = 0;
                lock (_movieLock) {
                    if (_movieContext.ptr != IntPtr.Zero) {
                        fcMP4DestroyContext(_movieContext);
                        _movieContext.ptr = IntPtr.Zero;
                    }
                }
                if (_ostream.ptr != IntPtr.Zero) {
                    fcDestroyStream(_ostream);
                    _ostream.ptr = IntPtr.Zero;
                }
            });
        }
        
    }

    #endregion Contexts
}
