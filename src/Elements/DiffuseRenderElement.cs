/*
 * Copies the camera's GBuffer0 into the Diffuse buffer once the G-buffer pass ends; the buffer is
 * half-float when the camera uses HDR.
 */
namespace prinevia.runtime.Elements
{
    using UnityEngine;
    using static FrameCapture.fcAPI;
    using UnityEngine.Rendering;
	
    [System.Serializable]
    public class DiffuseRenderElement : BaseRenderElement
    {
		public DiffuseRenderElement()
		{
			Name = "Diffuse";
		}

		public override void SetupCamera()
		{
			ElementFrameBuffer = CreateFrameBuffer(RenderTextureFormat.ARGB32,0, Cam, true);
			CommandBuffer cb = CreateBufferForCamera(Cam,CameraEvent.AfterGBuffer);
			cb.Blit(BuiltinRenderTextureType.GBuffer0, ElementFrameBuffer);
		}
    }
}
