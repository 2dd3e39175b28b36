/*
 * Captures emission and lighting after the G-buffer pass: with HDR on it copies the camera target,
 * otherwise GBuffer3. The buffer is half-float under HDR and is saved through the base Save as
 * EmissionLighting.R to .A.
 */
using UnityEngine.Rendering;

namespace prinevia.runtime.Elements
{
    using UnityEngine;
    using static FrameCapture.fcAPI;

    [System.Serializable]
    public class EmissionLightingRenderElement : BaseRenderElement
    {
	    public EmissionLightingRenderElement()
	    {
		    Name = "EmissionLighting";
	    }

	    private Material _mat;
	    public override void SetupCamera()
	    {
            ElementFrameBuffer = CreateFrameBuffer(RenderTextureFormat.ARGB32,0, Cam, true);
            CommandBuffer cb = CreateBufferForCamera(Cam, CameraEvent.AfterGBuffer);
		    cb.Blit(Cam.hdr? BuiltinRenderTextureType.CameraTarget:BuiltinRenderTextureType.GBuffer3, ElementFrameBuffer);
	    }
	}
}
