// Stand-in for Unity's engine (UnityEngine): a plain replacement, not Unity and not a renderer.
// This file: textures hold width x height RGBA values; blits copy them (nearest sample when the
// sizes differ). A material's shader is never run, so a blit through a material copies its source.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32, ARGBHalf, ARGBFloat }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        private float[] texels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        internal virtual bool eightBit => true;

        /// <summary>RGBA values, face after face; allocated on first use.</summary>
        internal float[] Texels => texels ?? (texels = new float[width * height * 4 * (dimension == TextureDimension.Cube ? 6 : 1)]);

        internal void Set(int index, float value) =>
            Texels[index] = eightBit ? (float)Math.Round(Math.Clamp(value, 0f, 1f) * 255f) / 255f : value;

        internal void Fill(Color color, int face = 0)
        {
            var start = face * width * height * 4;
            for (var i = 0; i < width * height; i++)
                for (var c = 0; c < 4; c++) Set(start + i * 4 + c, color[c]);
        }

        public Color GetPixel(int x, int y)
        {
            var i = (y * width + x) * 4;
            return new Color(Texels[i], Texels[i + 1], Texels[i + 2], Texels[i + 3]);
        }
    }

    public class Texture2D : Texture
    {
        private Texture2D(Color color)
        {
            width = height = 4;
            Fill(color);
        }

        public static Texture2D blackTexture { get; } = new Texture2D(new Color(0, 0, 0, 0));
        public static Texture2D whiteTexture { get; } = new Texture2D(new Color(1, 1, 1, 1));
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The readWrite argument is ignored, unlike Unity, where it picks sRGB or linear
        /// conversion; format alone decides whether values are rounded to 8 bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        internal override bool eightBit => format == RenderTextureFormat.ARGB32;
        /// <summary>
        /// Nothing is allocated and true is returned, unlike Unity, which creates the GPU resource;
        /// texels are allocated on first use instead.
        /// </summary>
        public bool Create() => true;
    }

    public static class Graphics
    {
        private static void Copy(Texture source, Texture dest, Rect area)
        {
            int x0 = (int)area.x, y0 = (int)area.y, w = (int)area.width, h = (int)area.height;
            for (var y = Math.Max(y0, 0); y < Math.Min(y0 + h, dest.height); y++)
                for (var x = Math.Max(x0, 0); x < Math.Min(x0 + w, dest.width); x++)
                {
                    var from = ((y - y0) * source.height / h * source.width + (x - x0) * source.width / w) * 4;
                    var to = (y * dest.width + x) * 4;
                    for (var c = 0; c < 4; c++) dest.Set(to + c, source.Texels[from + c]);
                }
        }

        /// <summary>A null source or destination is the screen.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            var target = dest ? dest : Screen.texture;
            Copy(source ? source : Screen.texture, target, new Rect(0, 0, target.width, target.height));
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) => Blit(source, dest);

        public static void DrawTexture(Rect screenRect, Texture texture)
        {
            if (texture) Copy(texture, Screen.texture, screenRect);
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>Finds the shader named on the Shader "…" line of a .shader file beside the build output.</summary>
        public static Shader Find(string name)
        {
            foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.shader", SearchOption.AllDirectories))
            {
                var match = Regex.Match(File.ReadAllText(file), "^\\s*Shader\\s+\"([^\"]*)\"", RegexOptions.Multiline);
                if (match.Success && match.Groups[1].Value == name) return new Shader { name = name };
            }
            return null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
        }

        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public int[] triangles { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Tex2D = 2, Cube = 4 }
    public enum CameraEvent { AfterGBuffer, BeforeLighting, BeforeImageEffects, AfterEverything }
    public enum LightEvent { AfterScreenspaceMask }
    public enum BuiltinRenderTextureType { CurrentActive, CameraTarget, GBuffer0, GBuffer1, GBuffer2, GBuffer3, Reflections }
    public enum GraphicsDeviceType { Null, OpenGLCore }

    /// <summary>A texture, or one of the camera's own buffers, which all read the rendered frame.</summary>
    public struct RenderTargetIdentifier
    {
        private Texture texture;
        private bool builtin;
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier { builtin = true };
        public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier { texture = texture };
        internal Texture Resolve(RenderTexture frame) => builtin ? frame : texture;
    }

    public class CommandBuffer
    {
        private readonly List<(RenderTargetIdentifier source, RenderTargetIdentifier dest)> blits = new List<(RenderTargetIdentifier, RenderTargetIdentifier)>();
        public string name { get; set; }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => blits.Add((source, dest));
        /// <summary>
        /// The material is dropped, unlike Unity's command buffer, which renders the source through
        /// it.
        /// </summary>
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => blits.Add((source, dest));

        internal void Execute(RenderTexture frame)
        {
            foreach (var (source, dest) in blits) Graphics.Blit(source.Resolve(frame), dest.Resolve(frame) as RenderTexture);
        }
    }
}
