// player: the one short program that does the engine's part for main (src/main.cs): it makes main and the
// scene's objects, calls Start, runs the frames and reads the keys, one KeyCode name a line, from standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class player
{
    public readonly main scene = new();
    readonly Stopwatch clock = Stopwatch.StartNew();

    public player(string queryurl)
    {
        // Prefs are loaded before anything else so that Start can read what an earlier run saved;
        // queryurl is replaced only when a URL was given, so null keeps the scene's own value.
        PlayerPrefs.Load();
        // Only fields whose type comes from GameObject's assembly get a fresh object from its
        // parameterless constructor; other fields keep their initial values.
        foreach (var f in typeof(main).GetFields()) // the scene's objects, one a public field
            if (f.FieldType.Assembly == typeof(GameObject).Assembly) f.SetValue(scene, Activator.CreateInstance(f.FieldType));
        scene.queryurl = queryurl ?? scene.queryurl;
        call("Start");
    }

    void call(string message)
    {
        // Finds a private instance method by name and runs it; an exception thrown inside that
        // method is printed and play goes on.
        try { typeof(main).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scene, null); }
        catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
    }

    public void frame(KeyCode? key = null)
    {
        // deltaTime is the real time since the previous frame, or since construction for the first
        // frame; the key set is cleared so that a key counts for one frame only, and then Update,
        // the waiting coroutines and FixedUpdate run in that order.
        Time.deltaTime = (float)clock.Elapsed.TotalSeconds;
        clock.Restart();
        Input.keysDown.Clear();
        if (key != null) Input.keysDown.Add(key.Value);
        call("Update");
        try { scene.ResumeCoroutines(); }
        catch (Exception e) { Console.WriteLine(e); }
        call("FixedUpdate");
    }

    /// <summary>
    /// Each byte becomes two lowercase hex digits, in RGBA order: (115, 169, 245, 255) gives
    /// #73a9f5ff.
    /// </summary>
    static string colour(Color32 c) => $"#{c.r:x2}{c.g:x2}{c.b:x2}{c.a:x2}";

    public string screen()
    {
        var s = new StringBuilder();
        foreach (var f in typeof(main).GetFields())
            if (f.GetValue(scene) switch { Text t => t.text, TMP_Text t => t.text, _ => "" } is { Length: > 0 } text)
                s.AppendLine($"{f.Name}: {text}");
        var visual = scene.showvisual;
        // A template that is off leaves an empty slot, so with only closetemplate on, the line
        // reads "active:  closetemplate" with two spaces.
        s.AppendLine($"active: {(scene.normaltemplate.activeSelf ? "normaltemplate" : "")} {(scene.closetemplate.activeSelf ? "closetemplate" : "")}");
        s.AppendLine($"showvisual: {(visual.enabled && visual.texture != null ? $"on {visual.texture.width}x{visual.texture.height}" : "off")}");
        s.AppendLine($"caissecolor: {colour(scene.caissecolor.color)} statuscaisse: {colour(scene.statuscaisse.color)}");
        s.AppendLine($"logo: {scene.logo.transform.eulerAngles.z:0.0}");
        return s.ToString();
    }

    static void Main(string[] args)
    {
        var p = new player(args.Length > 0 ? args[0] : null);
        var lines = new BlockingCollection<string>();
        // A separate thread reads input so that frames keep running between lines. TryTake waits
        // at most 16 ms, and a line that is not a KeyCode name still gives a frame with no key.
        // The screen is printed only after a line arrives, and the loop ends once input is closed
        // and drained.
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (!lines.IsCompleted)
        {
            bool got = lines.TryTake(out var line, 16); // about 60 frames a second
            p.frame(got && Enum.TryParse(line.Trim(), out KeyCode key) ? key : null);
            if (got) Console.Write(p.screen());
        }
    }
}
