/*
 * Copies Unity's built-in Reflections target into the element's buffer before the lighting pass
 * runs; it is saved as Reflections.R through Reflections.A and is half-float under HDR.
 */
namespace prinevia.runtime.Elements
{
    using UnityEngine;
    using static FrameCapture.fcAPI;
	using UnityEngine.Rendering;
	
	[System.Serializable]
    public class ReflectionsRenderElement : BaseRenderElement
    {
	    public ReflectionsRenderElement()
	    {
		    Name = "Reflections";
	    }

        public override void SetupCamera()
        {
            ElementFrameBuffer = CreateFrameBuffer(RenderTextureFormat.ARGB32,0, Cam, true);
			CommandBuffer cb = CreateBufferForCamera(Cam,CameraEvent.BeforeLighting);
			cb.Blit(BuiltinRenderTextureType.Reflections, ElementFrameBuffer);
		}
    }
}
