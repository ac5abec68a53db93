/*
 * Drives Log, Gradient and ParticleDelay in a scene rebuilt by Host.Reset for each case and checks
 * what they leave behind: lines in log.txt, vertex colours in a mesh, and when particle systems
 * start. Log cases read the file only after Host.Quit, Gradient cases read colours back by vertex
 * index, and ParticleDelay cases step frames until Time.time passes set marks.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The scene components (Log, Gradient, ParticleDelay) as the engine runs them.
/// </summary>
public class ComponentTests
{
    /// <summary>
    /// The new empty folder is set before GameStart is created, so the log.txt read after Host.Quit
    /// holds only this case's lines.
    /// </summary>
    static string LogAfter(Action write)
    {
        Log.Close();
        Host.Reset();
        Application.persistentDataPath = LibraryTests.NewFolder();
        new GameObject("GameStart").AddComponent<GameStart>();
        write();
        Host.Quit();
        return File.ReadAllText(Path.Combine(Application.persistentDataPath, "log.txt"));
    }

    [Fact]
    public void LogFilesLinesByTypeWithTheTime()
    {
        string log = LogAfter(() =>
        {
            Log.Print("print");
            Log.Warning("warning");
            Log.Error("error");
            Debug.Log("debug");
            Debug.LogWarning("debug warning");
            Debug.LogError("debug error");
            Debug.LogException(new InvalidOperationException("thrown"));
            Log.UnityMessageReceived("assert", "at stack", LogType.Assert);
        });
        // Prefix every line must carry: a bracketed four-digit year, two-digit fields, a
        // three-digit field, then two spaces.
        string time = @"\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \d{3}\]  ";
        // Debug calls land under the same tags as Log calls; an exception is written as its type
        // name and message, and an Assert goes under WARNING with its stack text on the next line.
        foreach (string line in new[] { "LOG]" + time + "print", "WARNING]" + time + "warning", "ERROR]" + time + "error", "LOG]" + time + "debug", "WARNING]" + time + "debug warning", "ERROR]" + time + "debug error", "ERROR]" + time + "InvalidOperationException: thrown", "WARNING]" + time + "assert\nat stack" })
            Assert.Matches(new Regex(@"^\[" + line + "$", RegexOptions.Multiline), log);
    }

    [Fact]
    public void LoggerFilterAndSwitchHoldBackLogAndDebugAlike()
    {
        string log = LogAfter(() =>
        {
            // At Warning, Log-level lines from Log.Print, Debug.Log and a direct
            // UnityMessageReceived are all held back; once logEnabled is false, errors and
            // exceptions are held back too.
            Log.filterLogType = LogType.Warning;
            Log.Print("print");
            Debug.Log("debug");
            Log.UnityMessageReceived("log message", "", LogType.Log);
            Log.Warning("warning");
            Debug.LogError("debug error");
            Log.logEnabled = false;
            Log.Error("error");
            Debug.LogException(new Exception("thrown"));
        });
        Assert.Matches(@"^\[WARNING\]\[[^\]]*\]  warning\n\[ERROR\]\[[^\]]*\]  debug error\n*$", log);
    }

    static VertexHelper Mesh(Gradient gradient, params float[] heights)
    {
        VertexHelper vh = new VertexHelper();
        foreach (float y in heights)
            vh.AddVert(new UIVertex { position = new Vector3(0, y, 0) });
        gradient.ModifyMesh(vh);
        return vh;
    }

    static Color32 ColorAt(VertexHelper vh, int i)
    {
        UIVertex vertex = new UIVertex();
        vh.PopulateUIVertex(ref vertex, i);
        return vertex.color;
    }

    static Gradient NewGradient<T>() where T : Graphic, new()
    {
        Host.Reset();
        GameObject gameObject = new GameObject("Graphic");
        gameObject.AddComponent<T>();
        Gradient gradient = gameObject.AddComponent<Gradient>();
        gradient.topColor = new Color32(255, 0, 0, 255);
        gradient.bottomColor = new Color32(0, 0, 255, 255);
        return gradient;
    }

    [Fact]
    public void GradientColoursEachGlyphOfAText()
    {
        // Two glyph quads of four vertices: in each, the first two vertices come out red and the
        // last two blue.
        VertexHelper vh = Mesh(NewGradient<Text>(), 10, 10, 0, 0, 10, 10, 0, 0);
        for (int i = 0; i < 8; i++)
            Assert.Equal(i % 4 < 2 ? new Color32(255, 0, 0, 255) : new Color32(0, 0, 255, 255), ColorAt(vh, i));
    }

    [Fact]
    public void GradientGoesByHeightOnOtherMeshes()
    {
        // Heights run from 0 to 100: 0 takes the bottom colour, 100 the top, and 50 lies halfway,
        // where 127.5 per channel ends as 127.
        VertexHelper vh = Mesh(NewGradient<Graphic>(), 0, 50, 100, 100);
        Assert.Equal(new Color32(0, 0, 255, 255), ColorAt(vh, 0));
        Assert.Equal(new Color32(127, 0, 127, 255), ColorAt(vh, 1));
        Assert.Equal(new Color32(255, 0, 0, 255), ColorAt(vh, 2));

        // Three vertices don't form whole quads, and here colours follow height: 100 is the top
        // and 0 the bottom.
        vh = Mesh(NewGradient<Text>(), 100, 0, 50);
        Assert.Equal(new Color32(255, 0, 0, 255), ColorAt(vh, 0));
        Assert.Equal(new Color32(0, 0, 255, 255), ColorAt(vh, 1));

        Gradient disabled = NewGradient<Text>();
        disabled.enabled = false;
        Assert.Equal(default(Color32), ColorAt(Mesh(disabled, 0, 10, 0, 10), 0));
    }

    static ParticleSystem NewSystem()
    {
        return new GameObject("Particles").AddComponent<ParticleSystem>();
    }

    static ParticleDelay NewDelay(params ParticleDelay.DelayInfo[] infos)
    {
        Host.Reset();
        ParticleDelay delay = new GameObject("Delay").AddComponent<ParticleDelay>();
        delay.pses = infos;
        return delay;
    }

    /// <summary>
    /// The loop ends only because each Host.Frame moves Time.time forward.
    /// </summary>
    static void RunUntil(float time)
    {
        while (Time.time < time)
            Host.Frame();
    }

    [Fact]
    public void ParticlesPlayEachAfterItsDelay()
    {
        ParticleSystem first = NewSystem(), second = NewSystem();
        // Due at 0.1 and 0.3; isDelayFinish stays false until the last one has started.
        ParticleDelay delay = NewDelay(new ParticleDelay.DelayInfo { ps = first, delay = 0.1f }, new ParticleDelay.DelayInfo { ps = second, delay = 0.3f });
        RunUntil(0.09f);
        Assert.False(first.isPlaying);
        RunUntil(0.2f);
        Assert.True(first.isPlaying);
        Assert.False(second.isPlaying);
        Assert.False(delay.isDelayFinish);
        RunUntil(0.4f);
        Assert.True(second.isPlaying);
        Assert.True(delay.isDelayFinish);
    }

    [Fact]
    public void MissingSystemOrDisablingCancelsThePendingOnes()
    {
        ParticleSystem first = NewSystem(), second = NewSystem();
        // The middle entry has no system: the first still plays at 0.02, but the third, due at
        // 0.3, never does.
        NewDelay(new ParticleDelay.DelayInfo { ps = first, delay = 0.02f }, new ParticleDelay.DelayInfo { delay = 0.1f }, new ParticleDelay.DelayInfo { ps = second, delay = 0.3f });
        RunUntil(0.5f);
        Assert.True(first.isPlaying);
        Assert.False(second.isPlaying);

        second = NewSystem();
        ParticleDelay delay = NewDelay(new ParticleDelay.DelayInfo { ps = second, delay = 0.1f });
        Host.Frame();
        // Disabling the component one frame after creation drops the start due at 0.1.
        delay.enabled = false;
        RunUntil(0.5f);
        Assert.False(second.isPlaying);

        // The null becomes a null pses array; with nothing to play, one frame is enough for the
        // delay to report finished.
        delay = NewDelay(null);
        Host.Frame();
        Assert.True(delay.isDelayFinish);
    }
}
