/*
 * Captures the camera's final image as the Beauty element. SetupCamera sizes a buffer, which is
 * half-float when HDR is allowed and on, and adds a command buffer that copies the active target
 * after everything else. The post-render and after-frame hooks copy the image into the same buffer
 * again. On Unity 5.6, outside forward rendering and without a target texture, the image-effect
 * hook converts through pass 1 of CubeToEqui.
 */
using UnityEngine.Rendering;

namespace prinevia.runtime.Elements
{
	using UnityEngine;
	using static FrameCapture.fcAPI;
	
	[System.Serializable]
	public class BeautyRenderElement : BaseRenderElement
	{
		public BeautyRenderElement()
		{
			Name = "Beauty";
		}

		private Camera _cam;
		private bool _isUnity56 = false;
		private Material _material;
		public override void SetupCamera()
		{
			bool hdr = Cam.allowHDR;
			_cam = Cam;
			_isUnity56 = Application.unityVersion.Contains("5.6");
			
			ElementFrameBuffer = CreateFrameBuffer(RenderTextureFormat.ARGB32,0, Cam, hdr);
			// Save passes this flag on, so these two cases are written flipped.
			FlipY = Cam.targetTexture != null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLCore;
			CommandBuffer cb = CreateBufferForCamera(Cam,CameraEvent.AfterEverything);
			cb.Blit(BuiltinRenderTextureType.CurrentActive, ElementFrameBuffer);
		}
		
		public override void ElementRenderImage(RenderTexture src, RenderTexture dest)
		{
			if (_cam.actualRenderingPath == RenderingPath.Forward || 
			    !_isUnity56 || _cam.targetTexture)
			{
				return;
			}
			
			// The material is made once, on the first frame that needs it.
			if (_material == null) _material = new Material(Shader.Find("prinevia/CubeToEqui"));
			Graphics.Blit(src, ElementFrameBuffer, _material, 1);
		}

		public override void ElementPostRender(Camera cam)
		{
			Graphics.Blit(cam.activeTexture, ElementFrameBuffer);
		}
		
		public override void ElementAfterFrame(Camera cam)
		{
			var srcRt = cam.targetTexture ?? RenderTexture.active;
			Graphics.Blit(srcRt, ElementFrameBuffer);
		}

		public override void Save(fcEXRContext ctx)
		{
			// Only three layers are written, named R, G and B with no prefix.
			SaveSimple(ctx, ElementFrameBuffer, 3, null, null, FlipY);
		}
	}
}
