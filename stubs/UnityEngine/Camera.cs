// Stand-in for Unity's engine (UnityEngine): a plain replacement, not Unity and not a renderer.
// This file: cameras, lights and the player loop that runs one frame as Unity's does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum RenderingPath { Forward, DeferredShading }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public sealed class Light : Behaviour
    {
        internal readonly List<(LightEvent evt, CommandBuffer buffer)> buffers = new List<(LightEvent, CommandBuffer)>();
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
        public int commandBufferCount => buffers.Count;
        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) => buffers.Remove((evt, buffer));
    }

    public sealed class Camera : Behaviour
    {
        private readonly List<(CameraEvent evt, CommandBuffer buffer)> buffers = new List<(CameraEvent, CommandBuffer)>();
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public RenderTexture activeTexture { get; private set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public bool allowHDR { get; set; } = true;
        public bool hdr { get => allowHDR; set => allowHDR = value; }
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath actualRenderingPath => RenderingPath.DeferredShading;
        public int pixelWidth => (int)(rect.width * (targetTexture ? targetTexture.width : Screen.width));
        public int pixelHeight => (int)(rect.height * (targetTexture ? targetTexture.height : Screen.height));

        public static Camera main => GameObject.all.Where(g => g.activeSelf && g.tag == "MainCamera")
            .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c && c.enabled);

        public int commandBufferCount => buffers.Count;
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Remove((evt, buffer));
        public void RemoveAllCommandBuffers() => buffers.Clear();

        private List<MonoBehaviour> Scripts() => gameObject.components.OfType<MonoBehaviour>().Where(b => b.enabled && b.awoken).ToList();

        private static void RunBuffers<TEvent>(List<(TEvent evt, CommandBuffer buffer)> buffers, TEvent evt, RenderTexture frame)
        {
            foreach (var (e, buffer) in buffers.ToList())
                if (e.Equals(evt)) buffer.Execute(frame);
        }

        /// <summary>
        /// Clears the frame to the background colour, runs the command buffers of the camera's
        /// events and of the lights' events, then the image effects, into the target (the screen
        /// when there is no targetTexture).
        /// </summary>
        internal void Render()
        {
            var scripts = Scripts();
            foreach (var s in scripts) s.Send("OnPreRender");
            var dest = targetTexture;
            var target = dest ? dest : Screen.texture;
            activeTexture = dest;
            var frame = new RenderTexture(target.width, target.height, 24, target.format);
            frame.Fill(backgroundColor);
            RunBuffers(buffers, CameraEvent.AfterGBuffer, frame);
            RunBuffers(buffers, CameraEvent.BeforeLighting, frame);
            foreach (var light in Object.FindObjectsOfType<Light>().Where(l => l.enabled))
                RunBuffers(light.buffers, LightEvent.AfterScreenspaceMask, frame);
            RunBuffers(buffers, CameraEvent.BeforeImageEffects, frame);
            var effects = false;
            foreach (var s in scripts) effects |= s.Send("OnRenderImage", frame, dest);
            if (!effects) Graphics.Blit(frame, dest);
            RunBuffers(buffers, CameraEvent.AfterEverything, target);
            foreach (var s in scripts) s.Send("OnPostRender");
        }

        /// <summary>Fills each face in the mask with the background colour, one render a face.</summary>
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask)
        {
            for (var face = 0; face < 6; face++)
            {
                if ((faceMask & (1 << face)) == 0) continue;
                var scripts = Scripts();
                foreach (var s in scripts) s.Send("OnPreRender");
                cubemap.Fill(backgroundColor, face);
                foreach (var s in scripts) s.Send("OnPostRender");
            }
            return true;
        }
    }

    /// <summary>
    /// The stand-in's own entry point for the host: runs one frame in the order of Unity's player
    /// loop. The caller may hand in one frame of interleaved audio samples.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double lastTick;

        private static IEnumerable<MonoBehaviour> Behaviours() => GameObject.all.ToList().Where(g => g.activeSelf)
            .SelectMany(g => g.components.OfType<MonoBehaviour>().ToList()).Where(b => b.enabled && b.awoken && b);

        private static void Resume(bool endOfFrame)
        {
            foreach (var b in Behaviours())
                foreach (var c in b.coroutines.Where(c => c.waitingFor is WaitForEndOfFrame == endOfFrame).ToList())
                    if (b.coroutines.Contains(c)) c.Step(b);
        }

        public static void RunFrame(float[] audio = null)
        {
            Application.isPlaying = true;
            // captureFramerate fixes the step; without it time follows the clock.
            var now = clock.Elapsed.TotalSeconds;
            var step = Time.captureFramerate > 0 ? 1f / Time.captureFramerate : (float)(now - lastTick);
            lastTick = now;
            foreach (var b in Behaviours())
                if (!b.started)
                {
                    b.started = true;
                    b.Send("Start");
                }
            Resume(false);
            foreach (var b in Behaviours()) b.Send("LateUpdate");
            foreach (var cam in Object.FindObjectsOfType<Camera>().Where(c => c.enabled)) cam.Render();
            Event.current = new Event { type = EventType.Repaint };
            foreach (var b in Behaviours()) b.Send("OnGUI");
            Resume(true);
            var channels = AudioSettings.speakerMode == AudioSpeakerMode.Mono ? 1 : 2;
            audio = audio ?? new float[(int)Math.Round(AudioSettings.outputSampleRate * step) * channels];
            foreach (var b in Behaviours()) b.Send("OnAudioFilterRead", audio, channels);
            Time.unscaledTime += step;
        }
    }
}
