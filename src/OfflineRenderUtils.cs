using UnityEngine;

namespace prinevia.runtime
{
    public static class OfflineRenderUtils
    {
        /// <summary>
        /// Expands the tokens of output paths and file names: ${camera} becomes the camera name.
        /// </summary>
        public static string ParseString(string text, Camera cam)
        {
            return text == null ? null : text.Replace("${camera}", cam.name);
        }
    }
}
