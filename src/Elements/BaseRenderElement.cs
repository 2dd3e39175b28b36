/*
 * Defines the shared base for render elements: each element copies one stage of a camera's
 * rendering into its own render texture and writes that texture as named layers into an EXR
 * context. Setup(Camera) stores the camera, checks for a post-processing component, then calls
 * SetupCamera, where subclasses build their frame buffer and command buffers. Each command buffer
 * made by the helpers records its own removal, and Cleanup runs those removals and destroys the
 * frame buffer.
 */
namespace prinevia.runtime.Elements
{
	using UnityEngine;
	using static prinevia.FrameCapture.fcAPI;
	using UnityEngine.Rendering;
	using System.Linq;
	using System.Collections.Generic;

	public interface IRenderElement
	{
		string Name { get; }
		bool FlipY { get; }
		bool PostProcessingStack { get; }

		RenderTexture ElementFrameBuffer { get; }

		void Setup(Camera cam);
		void Cleanup();
		void Setup(Light light);
		void ElementPreRender(Camera cam);
		void ElementPostRender(Camera cam);
		void ElementRenderImage(RenderTexture src, RenderTexture dest);
		void ElementAfterFrame(Camera cam);
		void Save(fcEXRContext ctx);
	}

	[System.Serializable]
	public abstract class BaseRenderElement : IRenderElement
	{
		protected Camera Cam;
		public string BufferName => $"{Name} Element";
		public RenderTexture ElementFrameBuffer { get; protected set; }
		public bool PostProcessingStack { get; protected set; }

		public string Name { get; protected set; }
		
		public bool FlipY { get; protected set; }

		/// <summary>
		/// Takes each command buffer off the camera or light it was added to; run by Cleanup.
		/// </summary>
		protected readonly List<System.Action> BufferRemovals = new List<System.Action>();

		/// <summary>
		/// Obsolete but still the entry point: it fills Cam before calling SetupCamera, so
		/// subclasses overriding SetupCamera can rely on Cam, while those overriding this method
		/// must set everything themselves.
		/// </summary>
		[System.Obsolete("This method should no longer be overriden. Use SetupCamera. In version 2.0 the virtual will be removed.")]
		public virtual void Setup(Camera cam)
		{
			Cam = cam;
			// The component is matched by its type name string; PostProcessingStack is true only
			// when such a component is attached.
			PostProcessingStack = cam.GetComponent("PostProcessingBehaviour") != null;

			SetupCamera();
		}

		public virtual void SetupCamera()
		{
		}

		public virtual void Setup(Light light)
		{
		}

		public virtual void ElementPreRender(Camera cam)
		{
		}

		public virtual void ElementPostRender(Camera cam)
		{
		}

		public virtual void ElementRenderImage(RenderTexture src, RenderTexture dest)
		{
		}

		public virtual void ElementAfterFrame(Camera cam)
		{
		}

		public virtual void Save(fcEXRContext ctx)
		{
			// A destroyed texture also tests false, so Save after Cleanup writes nothing;
			// otherwise four layers are written with Name as the prefix, e.g. "Diffuse.R" through
			// "Diffuse.A".
			if (ElementFrameBuffer)
			{
				SaveSimple(ctx, ElementFrameBuffer, 4, Name, null, flipY: FlipY);
			}
		}

		[System.Obsolete]
		protected virtual void SaveSimple(fcEXRContext ctx)
		{
			if (ElementFrameBuffer)
			{
				SaveSimple(ctx, ElementFrameBuffer, 4, flipY: FlipY);
			}
		}

		protected static void SaveSimple(fcEXRContext ctx, RenderTexture texture, int channels = 4,
			string baseChannelName = null,
			IList<string> customNames =
				null, bool flipY = true)
		{
			if (!texture) return;
			// R, G, B, A are the default names; a non-empty customNames list replaces them all,
			// while null or an empty list keeps the defaults.
			IEnumerable<string> names = new[] {"R", "G", "B", "A"};
			var givenNames = customNames ?? new List<string>();
			if (givenNames.Any())
			{
				names = givenNames;
			}

			var channelNames = names.ToList();
			// Writes min(channels, name count) layers, and i is also the source channel: channels
			// 3 with no base name gives R, G, B, while base name "Shadow1" gives "Shadow1.R" and
			// so on.
			for (int i = 0; i < channels && i < channelNames.Count; ++i)
			{
				fcExrAddLayerPixels (ctx, texture, i, string.IsNullOrEmpty(baseChannelName) ? channelNames[i] : $"{baseChannelName}.{channelNames[i]}", flipY);
			}
		}

		protected CommandBuffer CreateBufferForCamera(Camera cam, CameraEvent evt)
		{
			var cb = new CommandBuffer
			{
				name = BufferName
			};
			cam.AddCommandBuffer(evt, cb);
			// The removal checks that the camera still exists, since it may be destroyed before
			// Cleanup runs.
			BufferRemovals.Add(() => { if (cam) cam.RemoveCommandBuffer(evt, cb); });
			return cb;
		}

		protected CommandBuffer CreateBufferForLight(Light light, LightEvent evt)
		{
			var cb = new CommandBuffer
			{
				name = BufferName
			};
			light.AddCommandBuffer(evt, cb);
			BufferRemovals.Add(() => { if (light) light.RemoveCommandBuffer(evt, cb); });
			return cb;
		}

		/// <summary>
		/// Creates the basic frame buffer for the render element.
		/// </summary>
		protected RenderTexture CreateFrameBuffer(RenderTextureFormat format = RenderTextureFormat.ARGB32, int depth = 0, Camera cam = null, bool hdrHalf = false, bool sRGB= false)
		{
			// A null camera falls back to Camera.main, which is then expected to carry an
			// OfflineRender component.
			if (cam == null)
			{
				Debug.LogWarning("Waning camera is null, using main camera.");
				cam = Camera.main;
			}

			// hdrHalf switches to half-float only when the camera has HDR on; otherwise the
			// requested format stands.
			if (hdrHalf && cam.hdr)
			{
				format = RenderTextureFormat.ARGBHalf;
			}
                
			OfflineRender renderer = cam.GetComponent<OfflineRender>();

			bool offscreen = renderer.Offscreen;
			int w = offscreen ? renderer.Width : Screen.width;
			int h = offscreen ? renderer.Height : Screen.height;

			return new RenderTexture(w, h, depth, format,  sRGB? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Default);
		}

		/// <summary>
		/// Removes the element's command buffers and destroys its frame buffer.
		/// </summary>
		public virtual void Cleanup()
		{
			BufferRemovals.ForEach(remove => remove());
			BufferRemovals.Clear();
			if (ElementFrameBuffer) Object.DestroyImmediate(ElementFrameBuffer);
		}

		protected static Mesh CreateFullscreenQuad()
		{
			Vector3[] vertices = new Vector3[]
			{
				new Vector3(1, 1, 0.0f),
				new Vector3(-1, 1, 0.0f),
				new Vector3(-1, -1, 0.0f),
				new Vector3(1, -1, 0.0f),
			};

			// Two triangles, (0,1,2) and (2,3,0), cover the square from -1 to 1 in X and Y at Z 0;
			// no UVs or normals are set.
			int[] indices = new int[] {0, 1, 2, 2, 3, 0};

			var mesh = new Mesh
			{
				vertices = vertices, triangles = indices
			};
			return mesh;
		}
	}
}
