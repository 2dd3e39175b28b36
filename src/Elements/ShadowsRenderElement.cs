/*
 * Captures the screen-space shadow mask of each directional light found at setup, one texture per
 * light. Each light gets its own command buffer after its mask is built, and the first light's
 * texture becomes ElementFrameBuffer. Cleanup destroys the per-light textures before the base
 * removes the buffers, and Save writes one layer set per light.
 */
namespace prinevia.runtime.Elements
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using static FrameCapture.fcAPI;
    using UnityEngine.Rendering;
    using System.Linq;
	
    [System.Serializable]
    public class ShadowsRenderElement : BaseRenderElement
	{
		private List<RenderTexture> _shadowTextures = new List<RenderTexture>();

        public ShadowsRenderElement()
        {
            Name = "Shadow";
        }

        public override void SetupCamera()
        {
	        // A repeated setup first takes off the passes and textures of the last one.
	        Cleanup();
			ElementFrameBuffer = CreateFrameBuffer(RenderTextureFormat.ARGB32,0, Cam);
	        _shadowTextures.Clear();
	        
	        // Lights are found only here, so a directional light added later gets no pass until
	        // SetupCamera runs again.
	        var dirLights = UnityEngine.Object.FindObjectsOfType<Light>().Where(l => l.type == LightType.Directional).ToList();
	        if (!dirLights.Any())
	        {
		        // With no directional light the placeholder buffer stays, and Save writes nothing
		        // because the texture list is empty.
		        return;
	        }

	        foreach (var light in dirLights)
	        {
		        RenderTexture shadowTex = CreateFrameBuffer(RenderTextureFormat.ARGB32, 0, Cam);

		        CommandBuffer cb = CreateBufferForLight(light, LightEvent.AfterScreenspaceMask);
		        // Replaces the "Shadow Element" name that the helper gave the buffer.
		        cb.name = $"Light Shadow Pass - {light.name}";
				cb.Blit(BuiltinRenderTextureType.CurrentActive, shadowTex);
		        _shadowTextures.Add(shadowTex);
	        }

	        if(_shadowTextures.FirstOrDefault() != null)
	        {
		        // The exposed buffer becomes the first light's copy and replaces the placeholder
		        // created at the top, which is destroyed.
		        UnityEngine.Object.DestroyImmediate(ElementFrameBuffer);
		        ElementFrameBuffer = _shadowTextures.First();
	        }
        }

        public override void Cleanup()
        {
	        foreach (var shadowTex in _shadowTextures) UnityEngine.Object.DestroyImmediate(shadowTex);
	        base.Cleanup();
        }

        public override void Save(fcEXRContext ctx)
        {
			if(_shadowTextures.Count == 0) return;
	        int index = 1;
	        foreach (var frameBuffer in _shadowTextures)
	        {
		        // Numbering starts at 1 and layers are always flipped: two lights give Shadow1.R
		        // to Shadow1.A, then Shadow2.R to Shadow2.A, which is eight layers in all.
		        SaveSimple(ctx, frameBuffer, 4, $"Shadow{index++}", null, true);
	        }
        }
	}
}
