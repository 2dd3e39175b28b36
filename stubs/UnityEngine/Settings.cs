// Stand-in for Unity's engine (UnityEngine): a plain replacement, not Unity. This file: plain
// values (application, time, screen, device, audio), logging, GUI events, plug-in events, value
// types and the attributes the plug-in uses.
using System;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Plain replacements for Unity's settings, logging, event, value and attribute types, holding
    /// fixed or settable values that the plug-in reads.
    /// </summary>
    public enum ColorSpace { Gamma, Linear }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2 }
    public enum EventType { Repaint = 7 }

    public static class Application
    {
        public static bool isEditor => false;
        public static bool isPlaying { get; internal set; }
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string unityVersion => "stand-in";
    }

    public static class Time
    {
        public static int captureFramerate { get; set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        internal static readonly RenderTexture texture = new RenderTexture(128, 72, 24);
        public static int width => texture.width;
        public static int height => texture.height;
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "stand-in (no graphics device)";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
        public static AudioSpeakerMode speakerMode { get; set; } = AudioSpeakerMode.Stereo;
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output, unlike Unity, which writes to its own console and log.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Log("Warning: " + message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Log("Error: " + message);
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
    }

    public static class GL
    {
        /// <summary>
        /// IssuePluginEvent calls the callback at once on the calling thread through this delegate,
        /// unlike Unity, which queues the call for the render thread.
        /// </summary>
        private delegate void RenderEvent(int eventID);

        /// <summary>Calls the plug-in's render-thread function with the event id.</summary>
        public static void IssuePluginEvent(IntPtr callback, int eventID) =>
            Marshal.GetDelegateForFunctionPointer(callback, typeof(RenderEvent)).DynamicInvoke(eventID);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>
        /// Any index other than 0, 1 or 2 gives a here, unlike Unity, which throws for an index
        /// outside 0 to 3.
        /// </summary>
        public float this[int index] => index == 0 ? r : index == 1 ? g : index == 2 ? b : a;
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type type) { }
    }

    public sealed class DisallowMultipleComponent : Attribute { }

    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
    }

    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    public sealed class SpaceAttribute : Attribute
    {
        public SpaceAttribute(float height) { }
    }

    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public sealed class SerializeField : Attribute { }
    public sealed class HideInInspector : Attribute { }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Nothing of it is called; it holds the namespace the plug-in imports.</summary>
    public static class SceneManager
    {
    }
}
