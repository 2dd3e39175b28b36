/*
 * Captures depth by blitting the current target through the DepthPass shader just before image
 * effects. It overrides Setup directly rather than SetupCamera, so Cam and PostProcessingStack
 * stay unset; the buffer is half-float when the camera has HDR on.
 */
using UnityEngine.Rendering;

namespace prinevia.runtime.Elements
{
    using UnityEngine;
    using static FrameCapture.fcAPI;

    [System.Serializable]
    public class DepthRenderElement : BaseRenderElement
    {
	    public DepthRenderElement()
	    {
		    Name = "Depth";
	    }

	    public override void Setup(Camera cam)
        {
	        ElementFrameBuffer = CreateFrameBuffer(RenderTextureFormat.ARGB32,0, cam, true);
	        CommandBuffer cb = CreateBufferForCamera(cam, CameraEvent.BeforeImageEffects);
	        cb.Blit(BuiltinRenderTextureType.CurrentActive, ElementFrameBuffer, new Material(Shader.Find("Hidden/prinevia/DepthPass")));
        }
    }
}
