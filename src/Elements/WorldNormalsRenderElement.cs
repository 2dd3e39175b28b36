/*
 * Copies GBuffer2 into the WorldNormals buffer after the G-buffer pass, half-float when the camera
 * uses HDR, and saves it through the base Save as WorldNormals.R through .A.
 */
using UnityEngine.Rendering;

namespace prinevia.runtime.Elements
{
    using UnityEngine;
    using static FrameCapture.fcAPI;
	
    [System.Serializable]
    public class WorldNormalsRenderElement : BaseRenderElement
    {
	    public WorldNormalsRenderElement()
	    {
		    Name = "WorldNormals";
	    }

	    public override void SetupCamera()
	    {
		    ElementFrameBuffer = CreateFrameBuffer(RenderTextureFormat.ARGB32,0, Cam, true);
		    CommandBuffer cb = CreateBufferForCamera(Cam,CameraEvent.AfterGBuffer);
		    cb.Blit(BuiltinRenderTextureType.GBuffer2, ElementFrameBuffer);
	    }
    }
}
