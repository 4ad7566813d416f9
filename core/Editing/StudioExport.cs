/*
 * Renders an edit project to one file by writing an ffmpeg filter graph and running ffmpeg once
 * with it. ExportAsync probes each distinct picture or media source and hands the probes to
 * BuildGraph. BuildGraph writes the graph text and collects the input arguments, whose order fixes
 * the input numbers the graph refers to. Each visible item is overlaid onto a black base in turn,
 * sized by Picture, and each sound item is delayed and mixed into one stream, both cut to the
 * project's duration.
 */
using System.Globalization;
using System.Text;
using Telsavia.Core.Capture;

namespace Telsavia.Core.Editing;

/// <summary>
/// Renders a project as the Studio's monitor shows it, in one ffmpeg run: video tracks bottom to
/// top (the first track on top) with position, scale, fit or fill with focus, push-in, opacity,
/// fades and speed; captions from PNGs the caller rendered at the project's size; the sound of the
/// audio tracks with item and track volume, fades and speed. Muted tracks are left out.
/// </summary>
public static class StudioExport
{
    /// <summary>
    /// Rate of the black base, looped pictures, resampled video, the push-in and the encoded
    /// output.
    /// </summary>
    private const int Fps = 30;

    public static async Task ExportAsync(EditProject project, string output, IReadOnlyDictionary<EditItem, string> textPngs, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        double duration = project.Duration;
        if (duration <= 0) throw new InvalidOperationException("The timeline is empty: there is nothing to export.");
        // Keyed by path, so a file used by several items is probed once; captions need no probe.
        var sizes = new Dictionary<string, MediaProbe>();
        foreach (var source in project.AllItems.Where(i => i.Kind != ItemKind.Text).Select(i => i.Source).OfType<string>().Distinct())
            sizes[source] = await FfmpegLocator.ProbeAsync(source, cancellationToken);

        var script = Path.Combine(Path.GetTempPath(), $"lenscap-export-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(script, BuildGraph(project, textPngs, sizes, out var inputs), cancellationToken);
        try
        {
            // -t cuts the export at the project's duration; -map_chapters -1 and -map_metadata -1
            // keep the sources' chapters and tags out.
            await FfmpegLocator.RunAsync($"-y {inputs} -filter_complex_script \"{script}\" -map [vout] -map [aout] -map_chapters -1 -map_metadata -1 -c:v libx264 -preset veryfast -crf 20 " +
                $"-pix_fmt yuv420p -r {Fps} -c:a aac -b:a 192k -t {N(duration)} -movflags +faststart \"{output}\"",
                TimeSpan.FromHours(4), cancellationToken, line =>
                {
                    int at = line.IndexOf("time=", StringComparison.Ordinal);
                    // Up to 11 characters after "time=" are parsed as a time and divided by the
                    // duration, clamped to 0..1.
                    if (at >= 0 && TimeSpan.TryParse(line.AsSpan(at + 5, Math.Min(11, line.Length - at - 5)), CultureInfo.InvariantCulture, out var time))
                        progress?.Report(Math.Clamp(time.TotalSeconds / duration, 0, 1));
                });
        }
        catch
        {
            // A half-written export would show up in the library as a broken clip.
            try { File.Delete(output); } catch (IOException) { }
            throw;
        }
        finally { File.Delete(script); }
        progress?.Report(1);
    }

    /// <summary>
    /// Invariant culture keeps a dot as decimal mark whatever the locale; e.g. 1/3 becomes
    /// "0.3333".
    /// </summary>
    private static string N(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Nearest even size, at least 2, since yuv420p halves chroma resolution; e.g. 1079 gives
    /// 539.5, rounded to even 540, so 1080.
    /// </summary>
    private static int Even(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);

    /// <summary>The filter graph, and the inputs it reads in the order it numbers them.</summary>
    public static string BuildGraph(EditProject project, IReadOnlyDictionary<EditItem, string> textPngs, IReadOnlyDictionary<string, MediaProbe> sources, out string inputs)
    {
        int w = project.Width, h = project.Height;
        double duration = project.Duration;
        var input = new List<string>();
        var graph = new StringBuilder($"color=c=black:s={w}x{h}:r={Fps}:d={N(duration)}[base0];\n");
        string under = "base0";
        int layer = 0;

        // Reversed so the first video track is overlaid last and ends on top; within a track,
        // later items cover earlier ones.
        foreach (var track in project.Tracks.Where(t => t.Kind == TrackKind.Video && !t.Muted).Reverse())
            foreach (var item in track.Items.OrderBy(i => i.Start))
            {
                string chain;
                double x = 0, y = 0;
                if (item.Kind == ItemKind.Text)
                {
                    if (!textPngs.TryGetValue(item, out var png)) continue;
                    input.Add($"-loop 1 -framerate {Fps} -t {N(item.Duration)} -i \"{png}\"");
                    // The label uses the index the input just got, its position in the joined
                    // inputs.
                    chain = $"[{input.Count - 1}:v]format=rgba";
                }
                else
                {
                    // A zero height would make the aspect below a division by zero.
                    if (item.Source is null || !sources.TryGetValue(item.Source, out var probe) || !probe.HasVideo || probe.Height == 0) continue;
                    input.Add(item.Kind == ItemKind.Image
                        ? $"-loop 1 -framerate {Fps} -t {N(item.Duration)} -i \"{item.Source}\""
                        : $"-ss {N(item.In)} -t {N(item.Duration * item.Speed)} -i \"{item.Source}\"");
                    // E.g. speed 2 over a 5 s item reads 10 s of source from In, and dividing
                    // timestamps by 2 fits it into 5 s.
                    chain = $"[{input.Count - 1}:v]" + (item.Kind == ItemKind.Image ? "null" : $"setpts=(PTS-STARTPTS)/{N(item.Speed)},fps={Fps}");
                    chain += Picture(item, (double)probe.Width / probe.Height, w, h, out x, out y);
                    chain += ",format=yuva420p";
                }
                // alpha=1 fades transparency instead of to black; start times are item-relative
                // because timestamps still begin at 0 here.
                if (item.FadeIn > 0.01) chain += $",fade=t=in:st=0:d={N(item.FadeIn)}:alpha=1";
                if (item.FadeOut > 0.01) chain += $",fade=t=out:st={N(Math.Max(0, item.Duration - item.FadeOut))}:d={N(item.FadeOut)}:alpha=1";
                if (item.Opacity < 0.999) chain += $",colorchannelmixer=aa={N(Math.Max(0, item.Opacity))}";
                layer++;
                graph.Append($"{chain},setpts=PTS-STARTPTS+{N(item.Start)}/TB[v{layer}];\n");
                // eof_action=pass shows the base once the layer ends; enable limits drawing to the
                // item's span.
                graph.Append($"[{under}][v{layer}]overlay=x={N(x)}:y={N(y)}:eof_action=pass:enable='between(t,{N(item.Start)},{N(item.End)})'[base{layer}];\n");
                under = $"base{layer}";
            }
        graph.Append($"[{under}]format=yuv420p[vout];\n");

        var sounds = new List<string>();
        foreach (var track in project.Tracks.Where(t => t.Kind == TrackKind.Audio && !t.Muted))
            foreach (var item in track.Items.Where(i => i.Kind == ItemKind.Video && i.Source is not null))
            {
                if (!sources.TryGetValue(item.Source!, out var probe) || item.AudioTrack >= probe.AudioStreams) continue;
                input.Add($"-ss {N(item.In)} -t {N(item.Duration * item.Speed)} -i \"{item.Source}\"");
                // Every sound becomes 48 kHz stereo so amix gets matching inputs.
                var chain = $"[{input.Count - 1}:a:{item.AudioTrack}]aformat=sample_rates=48000:channel_layouts=stereo,asetpts=PTS-STARTPTS";
                // atempo takes 0.5..2 at a time, so other speeds are a chain of steps.
                for (double speed = item.Speed; Math.Abs(speed - 1) > 0.001;)
                {
                    // E.g. speed 3 gives atempo 2 then 1.5; speed 0.25 gives 0.5 then 0.5.
                    double step = Math.Clamp(speed, 0.5, 2);
                    chain += $",atempo={N(step)}";
                    speed /= step;
                }
                chain += $",volume={N(item.Volume * track.Volume)}";
                if (item.FadeIn > 0.01) chain += $",afade=t=in:st=0:d={N(item.FadeIn)}";
                if (item.FadeOut > 0.01) chain += $",afade=t=out:st={N(Math.Max(0, item.Duration - item.FadeOut))}:d={N(item.FadeOut)}";
                sounds.Add($"a{sounds.Count}");
                // adelay takes milliseconds; all=1 delays every channel.
                graph.Append($"{chain},adelay={(long)(item.Start * 1000)}:all=1[{sounds[^1]}];\n");
            }
        // Without sounds a silent source still supplies [aout] for -map; normalize=0 keeps each
        // input's level, and apad with atrim make the mix exactly the project's length.
        graph.Append(sounds.Count == 0
            ? $"anullsrc=r=48000:cl=stereo,atrim=0:{N(duration)}[aout]"
            : $"{string.Concat(sounds.Select(s => $"[{s}]"))}amix=inputs={sounds.Count}:normalize=0:duration=longest,apad,atrim=0:{N(duration)}[aout]");
        inputs = string.Join(" ", input);
        return graph.ToString();
    }

    /// <summary>
    /// Scales the picture into the item's shape (fill crops the overflow about the focus, fit keeps
    /// it whole) and pushes in about the focus; gives where its top left lands in the frame.
    /// </summary>
    private static string Picture(EditItem item, double aspect, int w, int h, out double x, out double y)
    {
        double bw = w * item.Scale, bh = h * item.Scale;
        string chain;
        int tw, th;
        if (item.Fill)
        {
            (double dw, double dh) = aspect > bw / bh ? (bh * aspect, bh) : (bw, bw / aspect);
            (tw, th) = (Even(bw), Even(bh));
            // E.g. a 4:3 source in a 1920x1080 shape scales to 1920x1440 and crops 1080 rows from
            // (1440-1080)*FocusY, 180 at the default focus.
            chain = $",scale={Even(dw)}:{Even(dh)},crop={tw}:{th}:{N((Even(dw) - tw) * item.FocusX)}:{N((Even(dh) - th) * item.FocusY)}";
        }
        else
        {
            (double dw, double dh) = aspect > bw / bh ? (bw, bw / aspect) : (bh * aspect, bh);
            (tw, th) = (Even(dw), Even(dh));
            chain = $",scale={tw}:{th}";
        }
        // X and Y are the centre, so half the scaled size is taken off for the top left.
        x = item.X * w - tw / 2.0;
        y = item.Y * h - th / 2.0;
        if (Math.Abs(item.Zoom - 1) < 0.001) return chain;
        double frames = Math.Max(1, item.Duration * Fps);
        // on is the output frame number, so zoom rises from 1 to Zoom over the item and holds; x
        // and y keep the focus point in place.
        return chain + $",zoompan=z='1+{N(item.Zoom - 1)}*min(1,on/{N(frames)})':x='(iw-iw/zoom)*{N(item.FocusX)}':y='(ih-ih/zoom)*{N(item.FocusY)}':d=1:s={tw}x{th}:fps={Fps}";
    }
}
