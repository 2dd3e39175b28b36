// The host's part, as Unity would do it: builds a scene, adds OfflineRender, sets its fields as the
// inspector would before the component wakes, runs frames, then destroys the components so every
// file is finished. Settings are Name=Value arguments, e.g.
//   OutputPath=out Format=OpenEXR Save=true Frames=3 Elements=Beauty,Depth,Shadows
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using prinevia.runtime;
using prinevia.runtime.Elements;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        var settings = args.Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
        var render = Build(settings);
        var frames = int.Parse(settings.GetValueOrDefault("Frames", "1"));
        for (var frame = 0; frame < frames; frame++) PlayerLoop.RunFrame();
        Finish();
    }

    /// <summary>A camera named Main tagged MainCamera, a directional light casting shadows, and OfflineRender.</summary>
    public static OfflineRender Build(IDictionary<string, string> settings)
    {
        var main = new GameObject("Main") { tag = "MainCamera" };
        main.SetActive(false);
        var cam = main.AddComponent<Camera>();
        if (settings.TryGetValue("Background", out var background))
        {
            var c = background.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            cam.backgroundColor = new Color(c[0], c[1], c[2]);
        }
        var light = new GameObject("Sun").AddComponent<Light>();
        light.type = LightType.Directional;
        light.shadows = LightShadows.Soft;

        var render = main.AddComponent<OfflineRender>();
        foreach (var field in typeof(OfflineRender).GetFields())
            if (settings.TryGetValue(field.Name, out var value))
                field.SetValue(render, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, value)
                    : Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
        if (settings.TryGetValue("Elements", out var elements))
            render.RenderElementsTypes = elements.Split(',')
                .Select(e => $"{typeof(BaseRenderElement).Namespace}.{e}RenderElement").ToList();
        main.SetActive(true);

        if (settings.TryGetValue("Save", out var save)) render.Save = bool.Parse(save);
        if (settings.TryGetValue("VR", out var vr) && bool.Parse(vr))
            main.AddComponent<OfflineRenderVR>().SetupFromNormalOffline(render);
        return render;
    }

    /// <summary>Destroys every object, as Unity does when play stops.</summary>
    public static void Finish()
    {
        foreach (var component in UnityEngine.Object.FindObjectsOfType(typeof(Component)))
            UnityEngine.Object.DestroyImmediate(((Component)component).gameObject);
    }
}
