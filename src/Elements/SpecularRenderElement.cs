/*
 * Copies GBuffer1 into the Specular buffer after the G-buffer pass, half-float when the camera
 * uses HDR, and saves it through the base Save as Specular.R through Specular.A.
 */
using static prinevia.FrameCapture.fcAPI;
using UnityEngine;
using UnityEngine.Rendering;

namespace prinevia.runtime.Elements
{
    [System.Serializable]
    public class SpecularRenderElement : BaseRenderElement
    {
	    public SpecularRenderElement()
	    {
		    Name = "Specular";
	    }
	    public override void SetupCamera()
	    {
		    ElementFrameBuffer = CreateFrameBuffer(RenderTextureFormat.ARGB32,0, Cam, true);
		    CommandBuffer cb = CreateBufferForCamera(Cam, CameraEvent.AfterGBuffer);
		    cb.Blit(BuiltinRenderTextureType.GBuffer1, ElementFrameBuffer);
	    }
    }
}
