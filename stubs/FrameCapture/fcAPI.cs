// Replacement for the native encoder plug-in behind prinevia.FrameCapture.fcAPI, which is not in
// the repository and that no registry serves. Own code, written from its callers: OpenEXR files
// are written here (scanline, uncompressed), PNG through StbImageWriteSharp, MP4 by Debian's ffmpeg.
// The work is done at once; max_active_tasks is kept but not needed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using StbImageWriteSharp;
using UnityEngine;

namespace prinevia.FrameCapture
{
    public static class fcAPI
    {
        public struct fcEXRContext { public IntPtr ptr; }
        public struct fcPNGContext { public IntPtr ptr; }
        public struct fcMP4Context { public IntPtr ptr; }
        public struct fcStream { public IntPtr ptr; }

        public struct fcExrConfig
        {
            public int max_active_tasks;
            public static fcExrConfig default_value => new fcExrConfig { max_active_tasks = 8 };
        }

        public struct fcPngConfig
        {
            public int max_active_tasks;
            public static fcPngConfig default_value => new fcPngConfig { max_active_tasks = 8 };
        }

        public struct fcMP4Config
        {
            public bool video, audio;
            public int video_width, video_height, video_max_framerate, video_bitrate;
            public int audio_bitrate, audio_sampling_rate, audio_num_channels;

            public static fcMP4Config default_value => new fcMP4Config
            {
                video = true, audio = true, video_width = 1920, video_height = 1080, video_max_framerate = 60,
                video_bitrate = 8192000, audio_bitrate = 64000, audio_sampling_rate = 48000, audio_num_channels = 2
            };
        }

        private static readonly Dictionary<IntPtr, object> handles = new Dictionary<IntPtr, object>();
        private static long lastHandle;

        private static IntPtr Register(object target)
        {
            var ptr = new IntPtr(++lastHandle);
            handles[ptr] = target;
            return ptr;
        }

        private static T Get<T>(IntPtr ptr) where T : class => handles.TryGetValue(ptr, out var target) ? target as T : null;

        public static void fcGuard(Action body) => body();

        /// <summary>
        /// count channels from first (0-3 = R, G, B, A) of the texture sampled to width x height,
        /// rows bottom-up when flipY.
        /// </summary>
        private static float[] Read(Texture texture, int width, int height, bool flipY, int first = 0, int count = 4)
        {
            var values = new float[width * height * count];
            for (var y = 0; y < height; y++)
            {
                var row = (flipY ? height - 1 - y : y) * texture.height / height;
                for (var x = 0; x < width; x++)
                    Array.Copy(texture.Texels, (row * texture.width + x * texture.width / width) * 4 + first, values, (y * width + x) * count, count);
            }
            return values;
        }

        private static byte[] ToBytes(float[] values) =>
            values.Select(v => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f)).ToArray();

        #region OpenEXR
        private class ExrFrame
        {
            public string path;
            public int width, height;
            public readonly List<(string name, bool full, float[] values)> layers = new List<(string, bool, float[])>();
        }

        public static fcEXRContext fcExrCreateContext(ref fcExrConfig conf) => new fcEXRContext { ptr = Register(new ExrFrame()) };
        public static void fcExrDestroyContext(fcEXRContext ctx) => handles.Remove(ctx.ptr);

        public static bool fcExrBeginFrame(fcEXRContext ctx, string path, int width, int height)
        {
            var frame = Get<ExrFrame>(ctx.ptr);
            if (frame == null) return false;
            frame.path = path;
            frame.width = width;
            frame.height = height;
            frame.layers.Clear();
            return true;
        }

        /// <summary>Adds one channel (0-3 = R, G, B, A) of the texture as a layer named name.</summary>
        public static bool fcExrAddLayerPixels(fcEXRContext ctx, RenderTexture texture, int channel, string name, bool flipY)
        {
            var frame = Get<ExrFrame>(ctx.ptr);
            if (frame == null || !texture) return false;
            frame.layers.Add((name, texture.format == RenderTextureFormat.ARGBFloat, Read(texture, frame.width, frame.height, flipY, channel, 1)));
            return true;
        }

        /// <summary>Writes a scanline OpenEXR file: half (or float) channels sorted by name, no compression.</summary>
        public static bool fcExrEndFrame(fcEXRContext ctx)
        {
            var frame = Get<ExrFrame>(ctx.ptr);
            if (frame == null || frame.path == null) return false;
            int w = frame.width, h = frame.height;
            var layers = frame.layers.OrderBy(l => l.name, StringComparer.Ordinal).ToList();
            using (var o = new BinaryWriter(File.Create(frame.path)))
            {
                void Text(string s) { o.Write(Encoding.ASCII.GetBytes(s)); o.Write((byte)0); }
                void Attribute(string name, string type, int size) { Text(name); Text(type); o.Write(size); }

                o.Write(20000630);
                o.Write(2);
                Attribute("channels", "chlist", layers.Sum(l => l.name.Length + 17) + 1);
                foreach (var layer in layers)
                {
                    Text(layer.name);
                    o.Write(layer.full ? 2 : 1); // pixel type: 1 half, 2 float
                    o.Write(0); // pLinear and reserved
                    o.Write(1); // x sampling
                    o.Write(1); // y sampling
                }
                o.Write((byte)0);
                Attribute("compression", "compression", 1);
                o.Write((byte)0);
                foreach (var window in new[] { "dataWindow", "displayWindow" })
                {
                    Attribute(window, "box2i", 16);
                    o.Write(0); o.Write(0); o.Write(w - 1); o.Write(h - 1);
                }
                Attribute("lineOrder", "lineOrder", 1);
                o.Write((byte)0);
                Attribute("pixelAspectRatio", "float", 4);
                o.Write(1f);
                Attribute("screenWindowCenter", "v2f", 8);
                o.Write(0f); o.Write(0f);
                Attribute("screenWindowWidth", "float", 4);
                o.Write(1f);
                o.Write((byte)0);

                var lineSize = w * layers.Sum(l => l.full ? 4 : 2);
                var first = o.BaseStream.Position + 8L * h;
                for (var y = 0; y < h; y++) o.Write(first + (long)y * (8 + lineSize));
                for (var y = 0; y < h; y++)
                {
                    o.Write(y);
                    o.Write(lineSize);
                    foreach (var layer in layers)
                        for (var x = 0; x < w; x++)
                            if (layer.full) o.Write(layer.values[y * w + x]);
                            else o.Write((Half)layer.values[y * w + x]);
                }
            }
            frame.layers.Clear();
            return true;
        }
        #endregion

        #region PNG
        public static fcPNGContext fcPngCreateContext(ref fcPngConfig conf) => new fcPNGContext { ptr = Register(conf) };
        public static void fcPngDestroyContext(fcPNGContext ctx) => handles.Remove(ctx.ptr);

        /// <summary>Writes the texture as an 8-bit RGBA PNG.</summary>
        public static bool fcPngExportPixels(fcPNGContext ctx, string path, RenderTexture texture, bool flipY)
        {
            if (!handles.ContainsKey(ctx.ptr) || !texture) return false;
            using (var file = File.Create(path))
                new ImageWriter().WritePng(ToBytes(Read(texture, texture.width, texture.height, flipY)),
                    texture.width, texture.height, ColorComponents.RedGreenBlueAlpha, file);
            return true;
        }
        #endregion

        #region MP4
        private class Movie
        {
            public fcMP4Config conf;
            public readonly List<string> outputs = new List<string>();
            public readonly string video = Temp(), audio = Temp();
            private static string Temp() => Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            public long frames, samples;
            public double origin;
            public byte[] last;
        }

        public static fcMP4Context fcMP4CreateContext(ref fcMP4Config conf) => new fcMP4Context { ptr = Register(new Movie { conf = conf }) };
        public static fcStream fcCreateFileStream(string path) => new fcStream { ptr = Register(path) };
        public static void fcDestroyStream(fcStream stream) => handles.Remove(stream.ptr);
        public static int fcGetNumAudioChannels() => AudioSettings.speakerMode == AudioSpeakerMode.Mono ? 1 : 2;

        public static bool fcMP4AddOutputStream(fcMP4Context ctx, fcStream stream)
        {
            var movie = Get<Movie>(ctx.ptr);
            var path = Get<string>(stream.ptr);
            if (movie == null || path == null) return false;
            movie.outputs.Add(path);
            return true;
        }

        /// <summary>Nothing to download here: ffmpeg brings its own codecs.</summary>
        public static void fcMP4DownloadCodecBegin()
        {
        }

        /// <summary>
        /// Adds a frame at the configured size. Frames are placed at the frame rate from the first
        /// one's time; a gap repeats the previous frame.
        /// </summary>
        public static bool fcMP4AddVideoFramePixels(fcMP4Context ctx, RenderTexture texture, double time)
        {
            var movie = Get<Movie>(ctx.ptr);
            if (movie == null || !texture || !movie.conf.video) return false;
            var pixels = ToBytes(Read(texture, movie.conf.video_width, movie.conf.video_height, true));
            if (movie.frames == 0) movie.origin = time;
            var slot = (long)Math.Round((time - movie.origin) * movie.conf.video_max_framerate);
            using (var file = new FileStream(movie.video, FileMode.Append))
            {
                for (; movie.frames < slot; movie.frames++) file.Write(movie.last);
                file.Write(pixels);
            }
            movie.frames++;
            movie.last = pixels;
            return true;
        }

        /// <summary>Appends interleaved samples; a negative time means right after the last ones.</summary>
        public static bool fcMP4AddAudioFrame(fcMP4Context ctx, float[] samples, int count, double time)
        {
            var movie = Get<Movie>(ctx.ptr);
            if (movie == null || !movie.conf.audio) return false;
            using (var file = new FileStream(movie.audio, FileMode.Append))
                file.Write(MemoryMarshal.AsBytes(samples.AsSpan(0, count)));
            movie.samples += count;
            return true;
        }

        /// <summary>Finishes the movie: ffmpeg encodes H.264 video and, when audio came, AAC audio.</summary>
        public static void fcMP4DestroyContext(fcMP4Context ctx)
        {
            var movie = Get<Movie>(ctx.ptr);
            handles.Remove(ctx.ptr);
            if (movie == null) return;
            var c = movie.conf;
            if (movie.frames > 0)
                foreach (var output in movie.outputs)
                {
                    var args = new List<string> { "-y", "-loglevel", "error", "-f", "rawvideo", "-pix_fmt", "rgba",
                        "-s", $"{c.video_width}x{c.video_height}", "-framerate", $"{c.video_max_framerate}", "-i", movie.video };
                    if (movie.samples > 0)
                        args.AddRange(new[] { "-f", "f32le", "-ar", $"{c.audio_sampling_rate}", "-ac", $"{c.audio_num_channels}",
                            "-i", movie.audio, "-c:a", "aac", "-b:a", $"{c.audio_bitrate}" });
                    args.AddRange(new[] { "-c:v", "libx264", "-b:v", $"{c.video_bitrate}", "-pix_fmt", "yuv420p", output });
                    var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
                    args.ForEach(start.ArgumentList.Add);
                    using (var ffmpeg = Process.Start(start))
                    {
                        var errors = ffmpeg.StandardError.ReadToEnd();
                        ffmpeg.WaitForExit();
                        if (ffmpeg.ExitCode != 0) UnityEngine.Debug.LogError("[fcAPI] ffmpeg failed: " + errors);
                    }
                }
            File.Delete(movie.video);
            File.Delete(movie.audio);
        }
        #endregion

        #region Render-thread calls
        private delegate void RenderEvent(int id);
        private static readonly RenderEvent renderEvent = RunDeferred;
        private static readonly Dictionary<int, Action> deferred = new Dictionary<int, Action>();
        private static int lastCall;

        /// <summary>Keeps the call under a new id, or under the given one to update it.</summary>
        private static int Defer(Action call, int id = 0)
        {
            if (id == 0) id = ++lastCall;
            deferred[id] = call;
            return id;
        }

        private static void RunDeferred(int id)
        {
            if (deferred.Remove(id, out var call)) call();
        }

        public static IntPtr fcGetRenderEventFunc() => Marshal.GetFunctionPointerForDelegate(renderEvent);
        public static void fcEraseDeferredCall(int id) => deferred.Remove(id);

        public static int fcExrBeginFrame(fcEXRContext ctx, string path, int width, int height, int part) =>
            Defer(() => fcExrBeginFrame(ctx, path, width, height));

        public static int fcExrAddLayerTexture(fcEXRContext ctx, RenderTexture texture, int channel, string name, int translation, bool flipY) =>
            Defer(() => fcExrAddLayerPixels(ctx, texture, channel, name, flipY));

        public static int fcExrEndFrame(fcEXRContext ctx, int flags) => Defer(() => fcExrEndFrame(ctx));

        public static int fcPngExportTexture(fcPNGContext ctx, string path, RenderTexture texture, bool flipY, int convert) =>
            Defer(() => fcPngExportPixels(ctx, path, texture, flipY));

        public static int fcMP4AddVideoFrameTexture(fcMP4Context ctx, RenderTexture texture, double time, int id) =>
            Defer(() => fcMP4AddVideoFramePixels(ctx, texture, time), id);
        #endregion
    }
}
