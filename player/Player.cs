// The host's part that Unity's player plays for the first scene: sets Application's paths, builds the
// objects that HotUpdatePanel.InitView finds, adds GameStart and HotUpdatePanel and runs the frames.
// It prints each view as it opens and each text as it changes; a line naming a button clicks it.
// Run: mono Player.exe <streamingAssetsDir> <persistentDataDir>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public class Player
{
    /// <summary>
    /// The four views Print reports. None is built on its own line: each comes into being as the
    /// first part of a text or button path below, and Print would throw if one were missing.
    /// </summary>
    private static readonly string[] sViews = { "Loading", "UpdateContent", "UpdateFailure", "DownloadFailure" };
    /// <summary>
    /// Each path gets a Text in the constructor, and Print looks each one up again every frame. The
    /// ScrollText content node is also made here, so the ScrollRect setup later finds it rather
    /// than building a second one.
    /// </summary>
    private static readonly string[] sTexts = { "Loading/Slider/Text", "Loading/SubSlider/Text", "Loading/Tips", "Loading/SubTips", "UpdateContent/Content/SizeText", "UpdateContent/Content/ScrollText/Content/Text", "DownloadFailure/Content/Content" };
    private static readonly string[] sButtons = { "UpdateContent/Content/DownloadButton", "UpdateContent/Content/QuitButton", "UpdateFailure/Content/DownloadButton", "UpdateFailure/Content/QuitButton", "DownloadFailure/Content/ContinueButton", "DownloadFailure/Content/QuitButton" };

    public readonly Transform root;
    public readonly HotUpdatePanel panel;
    /// <summary>
    /// The reader thread in Main fills this queue and Frame drains it on the main thread, so a
    /// concurrent queue keeps the two threads apart.
    /// </summary>
    public readonly ConcurrentQueue<string> input = new ConcurrentQueue<string>();
    /// <summary>
    /// Holds the last value passed to Show for each key. View keys carry the "[view] " prefix so
    /// they cannot clash with text paths. Null means a view that is closed or a key never shown.
    /// </summary>
    private readonly Dictionary<string, string> mShown = new Dictionary<string, string>();
    private readonly TextWriter mOutput;

    public Player(string streamingAssetsPath, string persistentDataPath, TextWriter output)
    {
        mOutput = output;
        // Reset comes first so the previous run's objects, routines, log listeners and cached
        // PlayerPrefs are dropped. PlayerPrefs then load from the persistentDataPath set below, on
        // their first read.
        Host.Reset();
        Application.streamingAssetsPath = streamingAssetsPath;
        Application.persistentDataPath = persistentDataPath;
        Directory.CreateDirectory(persistentDataPath);
        Application.bundleIdentifier = "com.example.hotupdate";

        // Every path in the three tables and every Click path is relative to this root.
        root = new GameObject("HotUpdatePanel").transform;
        foreach (string path in sTexts)
            Add(path).gameObject.AddComponent<Text>();
        foreach (string path in sButtons)
            Add(path).gameObject.AddComponent<Button>();
        Add("Loading/Slider").gameObject.AddComponent<Slider>();
        Add("Loading/SubSlider").gameObject.AddComponent<Slider>();
        Add("UpdateContent/Content/ScrollText").gameObject.AddComponent<ScrollRect>().content = Add("UpdateContent/Content/ScrollText/Content");

        // AddComponent sends Awake at once, so GameStart and the panel run Awake before the two
        // links below are set. The links are only in place from Start, which Host.Frame sends on
        // the first frame.
        GameStart gameStart = new GameObject("GameStart").AddComponent<GameStart>();
        panel = root.gameObject.AddComponent<HotUpdatePanel>();
        panel.gameStart = gameStart;
        gameStart.panel = panel;
    }

    public static void Main(string[] args)
    {
        // The writer is UTF-8 without a byte-order mark and flushes each line at once, so a
        // process reading the output sees it immediately. SetOut routes Debug's Console writes to
        // the same stream.
        TextWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        Console.SetOut(output);
        Player player = new Player(args[0], args[1], output);
        // The background thread does not keep the process alive once the frame loop ends, and it
        // stops reading when standard input reaches its end.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                player.input.Enqueue(line.Trim());
        }) { IsBackground = true }.Start();
        // The loop waits about 10 ms between frames until Frame returns false.
        while (player.Frame())
            Thread.Sleep(10);
    }

    /// <summary>
    /// Clicks the buttons typed since, runs one frame and prints what changed. False once the
    /// application quits, or once the panel has handed over and no routine is still running; then
    /// OnApplicationQuit has been sent.
    /// </summary>
    public bool Frame()
    {
        string line;
        // Clicks run before the frame, so what their handlers change is seen by this frame's
        // Update and printed by this frame's Print.
        while (input.TryDequeue(out line))
            Click(line);
        bool running = Host.Frame();
        // Host.Frame sends OnApplicationQuit only after Application.Quit, so once the panel is
        // disabled and no routine runs, it is sent here. That lets GameStart close its log.
        if (running && !panel.enabled && !Host.busy)
        {
            Host.Quit();
            running = false;
        }
        Print();
        return running;
    }

    public void Click(string path)
    {
        Transform target = root.Find(path);
        // A missing path, an inactive object or a node without a Button gives the message; the
        // Button's enabled flag is not checked.
        Button button = target != null && target.gameObject.activeInHierarchy ? target.GetComponent<Button>() : null;
        if (button != null)
            button.onClick.Invoke();
        else
            mOutput.WriteLine("No active button " + path);
    }

    private void Print()
    {
        // A closed view passes null, which Show records without printing, so a view that reopens
        // prints "open" again.
        foreach (string path in sViews)
            Show("[view] " + path, root.Find(path).gameObject.activeSelf ? "open" : null);
        foreach (string path in sTexts)
        {
            Transform text = root.Find(path);
            // Texts under a closed view are skipped and keep their last shown value. So a text
            // that changes while hidden and is back to that value when shown prints nothing.
            if (text.gameObject.activeInHierarchy)
                Show(path, text.GetComponent<Text>().text);
        }
    }

    private void Show(string key, string value)
    {
        string shown;
        // A missing key leaves shown null, so the first non-null value always prints.
        mShown.TryGetValue(key, out shown);
        if (value != null && value != shown)
            mOutput.WriteLine("{0}: {1}", key, value);
        mShown[key] = value;
    }

    /// <summary>
    /// Each level that exists is reused and only missing ones are made, so "Loading/Slider" after
    /// "Loading/Slider/Text" returns the node already built.
    /// </summary>
    private Transform Add(string path)
    {
        Transform parent = root;
        foreach (string name in path.Split('/'))
        {
            Transform child = parent.Find(name);
            if (child == null)
            {
                child = new GameObject(name).transform;
                child.parent = parent;
            }
            parent = child;
        }
        return parent;
    }
}
