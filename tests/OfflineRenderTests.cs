using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using prinevia.runtime;
using prinevia.runtime.Elements;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each job runs through the example, which does the host's part, and the stand-in's frame loop.
public class OfflineRenderTests : IDisposable
{
    /// <summary>
    /// Temporary root holding one numbered subfolder per Settings call; it is deleted with its
    /// contents in Dispose.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("offline-render").FullName;
    private readonly StringWriter log = new StringWriter();
    private string dir;
    private int runs;

    /// <summary>
    /// xUnit makes a new instance for each test, so each test starts with an empty log.
    /// </summary>
    public OfflineRenderTests() => Console.SetOut(log);

    public void Dispose()
    {
        Program.Finish();
        Directory.Delete(root, true);
    }

    private IDictionary<string, string> Settings(string settings)
    {
        // Each call makes a new folder named by the run count, such as root/1 and then root/2, so
        // a second run in one test never sees the first run's files.
        dir = Directory.CreateDirectory(Path.Combine(root, $"{++runs}")).FullName;
        // OutputPath defaults to the run folder; a pair given in the settings string overrides it.
        var values = new Dictionary<string, string> { ["OutputPath"] = dir };
        // Pairs are split on single spaces, then on the first '=' only, so a value may be empty,
        // as OutputPath= gives "". Every pair needs an '=' or pair[1] throws, so an empty settings
        // string cannot be used. {dir} is replaced first, while ${camera} is passed on as is; the
        // tests expect it to become the Main folder.
        foreach (var pair in settings.Replace("{dir}", dir).Split(' ').Select(a => a.Split('=', 2))) values[pair[0]] = pair[1];
        return values;
    }

    private string[] Run(string settings)
    {
        // Files are listed as soon as Main returns, so the tests take that listing as the run's
        // complete output.
        Program.Main(Settings(settings).Select(p => $"{p.Key}={p.Value}").ToArray());
        return Files();
    }

    private static void Frames(int count)
    {
        for (var i = 0; i < count; i++) PlayerLoop.RunFrame();
    }

    /// <summary>
    /// Paths are relative to the run folder and include subfolders, such as Main/Main_0001.exr.
    /// They are sorted ordinally so they can be compared with fixed arrays.
    /// </summary>
    private string[] Files() => Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(dir, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();

    private string Output(string name) => Path.Combine(dir, name);

    /// <summary>Channel names with their first value, and the size, of an uncompressed scanline OpenEXR file.</summary>
    private static (Dictionary<string, float> channels, int width, int height) ReadExr(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        // 20000630 is the OpenEXR magic number; the next int, the version and flags, is skipped.
        Assert.Equal(20000630, r.ReadInt32());
        r.ReadInt32();
        // Reads bytes up to and including a NUL terminator, at most 256. An empty attribute name
        // ends the header.
        string Text() => Encoding.ASCII.GetString(Enumerable.Range(0, 256).Select(_ => r.ReadByte()).TakeWhile(b => b != 0).ToArray());
        var names = new List<(string name, int type)>();
        int width = 0, height = 0;
        for (string name; (name = Text()) != "";)
        {
            var type = Text();
            // Each attribute is a name, a type, an int size and a value. end lets the seek below
            // skip any attribute that is not parsed.
            var end = r.ReadInt32() + r.BaseStream.Position;
            if (type == "chlist")
                for (string channel; (channel = Text()) != "";)
                {
                    // Each chlist entry is a name, an int pixel type (1 is half in OpenEXR; any
                    // other type is read here as a 4-byte float), then 12 bytes of linear flag,
                    // reserved bytes and sampling.
                    names.Add((channel, r.ReadInt32()));
                    r.ReadBytes(12);
                }
            if (name == "dataWindow")
            {
                int x0 = r.ReadInt32(), y0 = r.ReadInt32();
                // dataWindow bounds are inclusive, so a window from 0,0 to 127,71 gives 128 x 72.
                width = r.ReadInt32() - x0 + 1;
                height = r.ReadInt32() - y0 + 1;
            }
            r.BaseStream.Position = end;
        }
        // Reads the first scanline's offset from the offset table, then skips that block's y
        // coordinate and data size (two ints) to reach the pixels.
        r.BaseStream.Position = r.ReadInt64() + 8;
        var channels = new Dictionary<string, float>();
        foreach (var (name, type) in names)
        {
            channels[name] = type == 1 ? (float)BitConverter.Int16BitsToHalf(r.ReadInt16()) : r.ReadSingle();
            // Within a scanline each channel's values for the whole width follow one another in
            // chlist order. Skipping width-1 values therefore reaches the next channel's first
            // pixel; a half channel 128 wide skips 254 bytes.
            r.BaseStream.Position += (width - 1) * (type == 1 ? 2 : 4);
        }
        return (channels, width, height);
    }

    private (int, int) PngSize(string name)
    {
        var bytes = File.ReadAllBytes(Output(name));
        // A PNG starts with an 8-byte signature and then the IHDR length and type, so width and
        // height are the big-endian ints at bytes 16 and 20.
        return (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
    }

    private string Probe(string name)
    {
        // ffprobe must be on the PATH. -count_frames decodes every frame so nb_read_frames is a
        // real count, and compact=nk=0 prints key=value fields joined by |, which the Contains
        // checks match.
        var start = new ProcessStartInfo("ffprobe", $"-v error -count_frames -show_entries stream=codec_name,width,height,nb_read_frames -of compact=nk=0 \"{Output(name)}\"") { RedirectStandardOutput = true };
        using var ffprobe = Process.Start(start);
        var output = ffprobe.StandardOutput.ReadToEnd();
        ffprobe.WaitForExit();
        return output;
    }

    [Fact]
    public void OpenExrSequenceHoldsEveryElementAsLayersFromFrameOne()
    {
        // Build sets up the renderer without running frames, so a second directional light can be
        // added first; that is what yields the Shadow1 and Shadow2 layers.
        var render = Program.Build(Settings("OutputPath={dir}/${camera} Format=OpenEXR Save=true Background=0.25,0.5,0.75 " +
            "Elements=Beauty,Depth,Diffuse,EmissionLighting,MotionVectors,Reflections,Shadows,Specular,WorldNormals"));
        var second = new GameObject("Second sun").AddComponent<Light>();
        second.type = LightType.Directional;
        Frames(3);
        var cam = render.GetComponent<Camera>();
        UnityEngine.Object.DestroyImmediate(render);
        // Destroying the renderer must remove the command buffers it added to the camera and to
        // the added light.
        Assert.Equal((0, 0), (cam.commandBufferCount, second.commandBufferCount));

        Assert.Equal(new[] { "Main/Main_0001.exr", "Main/Main_0002.exr" }, Files());
        var (channels, width, height) = ReadExr(Output("Main/Main_0001.exr"));
        var layers = new[] { "Depth", "Diffuse", "EmissionLighting", "MotionVectors", "Reflections", "Shadow1", "Shadow2", "Specular", "WorldNormals" };
        // Beauty is stored as bare B, G and R channels, and every other element as a layer with A,
        // B, G and R prefixed by its name, in ordinal order.
        Assert.Equal(new[] { "B", "G", "R" }.Concat(layers.SelectMany(l => new[] { "A", "B", "G", "R" }.Select(c => $"{l}.{c}"))).OrderBy(c => c, StringComparer.Ordinal),
            channels.Keys);
        Assert.Equal((Screen.width, Screen.height), (width, height));
        Assert.Equal(0.25, channels["R"], 2);
        Assert.Equal(0.5, channels["Depth.G"], 2);
        Assert.Equal(0.75, channels["Shadow2.B"], 2);
    }

    [Fact]
    public void PngPerElementAndUiCapture()
    {
        Assert.Equal(new[] { "Main_Beauty_0001.png", "Main_Depth_0001.png", "Main_Shadow_0001.png" },
            Run("Format=PNG Save=true CaptureUI=true Frames=2 Elements=Beauty,Depth,Shadows"));
        Assert.Equal((Screen.width, Screen.height), PngSize("Main_Depth_0001.png"));
        Assert.Contains("Element Beauty is using blit pass 3:Apply gamma and clamp.", log.ToString());
    }

    [Fact]
    public void MovieHoldsTheBeautyAndAudioAndNeedsTheBeauty()
    {
        Run("MovieExport=true Format=None Save=true Elements=Beauty Frames=30");
        var probe = Probe("Main.mp4");
        // Thirty frames are expected to give a 29-frame H.264 stream plus an AAC audio stream.
        Assert.Contains($"codec_name=h264|width={Screen.width}|height={Screen.height}|nb_read_frames=29", probe);
        Assert.Contains("codec_name=aac", probe);

        // Without a beauty element the movie is refused, but the EXR frames are still written.
        Assert.Equal(new[] { "Main_0001.exr", "Main_0002.exr" }, Run("MovieExport=true Save=true Elements=Depth Frames=3"));
        Assert.Contains("Missing beauty, cannot create movie.", log.ToString());
    }

    [Fact]
    public void FrameRangeAndRelativeNumbering()
    {
        // Only frames 3 to 5 of the ten are saved. With relative numbering the same three frames
        // are numbered from 0.
        Assert.Equal(new[] { "Main_0003.exr", "Main_0004.exr", "Main_0005.exr" },
            Run("Save=true Elements=Beauty StartFrame=3 EndFrame=5 Frames=10"));
        Assert.Equal(new[] { "Main_0000.exr", "Main_0001.exr", "Main_0002.exr" },
            Run("Save=true Elements=Beauty StartFrame=3 EndFrame=5 Frames=10 RelativeFrameNumbering=true"));
    }

    [Fact]
    public void OffscreenSizesBuffersAndFilesAndRefusesAnEmptySize()
    {
        Run("Save=true Format=PNG Offscreen=true Width=64 Height=32 Elements=Beauty,Depth Frames=2");
        Assert.Equal((64, 32), PngSize("Main_Beauty_0001.png"));
        Assert.Equal((64, 32), PngSize("Main_Depth_0001.png"));

        // A zero width makes Build throw and log the message checked below.
        Assert.Throws<ArgumentOutOfRangeException>(() => Program.Build(Settings("Offscreen=true Width=0 Elements=Beauty")));
        Assert.Contains("Width and Height must be greater then 0.", log.ToString());
    }

    [Fact]
    public void Capture360InOfflineRender()
    {
        // Resolution 256 gives a 360 image 256 wide and half as high, in both the EXR frames and
        // the movie.
        Assert.Equal(new[] { "Main.mp4", "Main_0001.exr", "Main_0002.exr" }, Run("_360=true Resolution=256 MovieExport=true Save=true Frames=3"));
        var (channels, width, height) = ReadExr(Output("Main_0001.exr"));
        Assert.Equal(new[] { "A", "B", "G", "R" }, channels.Keys);
        Assert.Equal((256, 128), (width, height));
        Assert.Contains("codec_name=h264|width=256|height=128|nb_read_frames=2", Probe("Main.mp4"));

        Assert.Equal(new[] { "Main_0001.png" }, Run("_360=true Resolution=256 Format=PNG Save=true Frames=2"));
        Assert.Equal((256, 128), PngSize("Main_0001.png"));

        // With an empty OutputPath nothing may land in the working directory.
        Run("_360=true Resolution=256 OutputPath= Save=true Frames=2");
        Assert.False(File.Exists("Main_0001.exr"));
    }

    [Fact]
    public void OfflineRenderVRCapturesThroughRenderThreadCallsUntilStopped()
    {
        Run("VR=true Resolution=256 MovieExport=true Save=true Frames=2");
        var (channels, width, height) = ReadExr(Output("Main_0001.exr"));
        Assert.Equal(new[] { "A", "B", "G", "R" }, channels.Keys);
        Assert.Equal((256, 128), (width, height));
        Assert.Contains("codec_name=h264|width=256|height=128|nb_read_frames=2", Probe("Main.mp4"));

        var render = Program.Build(Settings("VR=true Resolution=256 Format=PNG Save=true OutputPath={dir}/${camera}"));
        // A VR renderer starts disabled; after StopCapture, the two further frames must add no
        // files.
        Assert.False(render.enabled);
        render.gameObject.tag = "Untagged";
        Frames(2);
        render.GetComponent<OfflineRenderVR>().StopCapture();
        Frames(2);
        Assert.Equal(new[] { "Main/Main_0001.png", "Main/Main_0002.png" }, Files());
        Assert.Equal((256, 128), PngSize("Main/Main_0001.png"));
    }

    [Fact]
    public void SaveTurnedOnAndOffAtRunTime()
    {
        var render = Program.Build(Settings("MovieExport=true Elements=Beauty"));
        Frames(3);
        // With Save off, three frames write nothing. Turning Save on starts the capture, and the
        // two frames that follow are numbered 3 and 4.
        Assert.Empty(Files());
        render.Save = true;
        Assert.Contains("Save is now on, capture will start", log.ToString());
        Frames(2);
        render.Save = false;
        Assert.Equal(new[] { "Main.mp4", "Main_0003.exr", "Main_0004.exr" }, Files());
        Assert.Contains("nb_read_frames=2", Probe("Main.mp4"));
        // Once Save is off again, further frames add no files.
        Frames(2);
        Assert.Equal(3, Files().Length);
    }

    [Fact]
    public void RealtimeCaptureWritesOnlyTheMovie()
    {
        // Realtime capture without MovieExport writes nothing, and with it only the movie.
        Assert.Empty(Run("RealtimeCapture=true Save=true Elements=Beauty Frames=3"));
        Assert.Equal(new[] { "Main.mp4" }, Run("RealtimeCapture=true MovieExport=true Save=true Elements=Beauty Frames=3"));
    }

    [Fact]
    public void DebugViewAndPreviewDrawOnTheScreen()
    {
        var screen = new RenderTexture(Screen.width, Screen.height, 0);
        Assert.Empty(Run("Debug=true IndexToDebug=1 Elements=Beauty,Depth Background=0,1,0 Frames=2"));
        Graphics.Blit(null, screen);
        Assert.Equal(1, screen.GetPixel(0, 0).g);

        // Clears the screen to black so a red pixel can only come from the preview.
        Graphics.Blit(Texture2D.blackTexture, null);
        Run("Preview=true Offscreen=true Width=64 Height=32 Background=1,0,0 Frames=2");
        Graphics.Blit(null, screen);
        // The last pixel can only turn red if the 64 x 32 image is stretched over the whole 128 x
        // 72 screen rather than drawn at its own size.
        Assert.Equal(1, screen.GetPixel(Screen.width - 1, Screen.height - 1).r);
    }

    [Fact]
    public void ElementListIsRebuiltOnWakeWithoutDuplicates()
    {
        var render = Program.Build(Settings("Elements=Beauty,Depth,Beauty"));
        // The duplicate Beauty is dropped.
        Assert.Equal(new[] { "Beauty", "Depth" }, render.RenderElements.Select(e => e.Name));
        // Adding an element type that is already present leaves the count at 2, and an unknown
        // type name adds nothing and logs the message below.
        render.AddRenderElement(typeof(DepthRenderElement).FullName);
        render.AddRenderElement("Unknown");
        Assert.Equal(2, render.RenderElements.Count);
        Assert.Contains("Could't create element of type: Unknown", log.ToString());
        render.ClearRenderElements();
        Assert.Empty(render.RenderElements);
    }
}
