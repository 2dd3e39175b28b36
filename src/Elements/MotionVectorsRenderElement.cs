/*
 * Captures motion vectors by asking the camera for depth and motion-vector textures, then, before
 * image effects, blitting the current target through MotionVectorsPass with _Amplitude 1 into a
 * half-float buffer. The flags are OR-ed in, so depth modes already set on the camera stay on.
 */
namespace prinevia.runtime.Elements
{
    using UnityEngine;
    using static FrameCapture.fcAPI;

    public class MotionVectorsRenderElement : BaseRenderElement
    {
		public MotionVectorsRenderElement()
		{
			Name = "MotionVectors";
		}

		public override void SetupCamera()
		{
			Material motionMat = new Material(Shader.Find("Hidden/prinevia/MotionVectorsPass"));
			motionMat.SetFloat("_Amplitude", 1.0f);
			ElementFrameBuffer = CreateFrameBuffer(RenderTextureFormat.ARGBHalf, 0, Cam);
			Cam.depthTextureMode |= DepthTextureMode.MotionVectors | DepthTextureMode.Depth;
			var cb = CreateBufferForCamera(Cam, UnityEngine.Rendering.CameraEvent.BeforeImageEffects);
			cb.Blit(UnityEngine.Rendering.BuiltinRenderTextureType.CurrentActive, ElementFrameBuffer, motionMat);
        }
	}
	 
}
