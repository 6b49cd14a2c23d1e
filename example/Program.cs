/*
 * The example host: does the game's and the loader's part on the stand-ins in stubs/. It starts
 * the game, loads PocketCalc as the loader would, then runs one frame for each line of standard
 * input and prints what the calculator window shows and what the game read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Program
{
    static List<BaseUnityPlugin> plugins;

    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : "config");
        for (string line; (line = Console.ReadLine()) != null;) Console.WriteLine(Step(line));
        Stop();
    }

    public static void Start(string configFolder)
    {
        GameMain.Setup();
        Paths.ConfigPath = configFolder;
        plugins = Chainloader.Load(Assembly.Load("PocketCalc"));
        GameMain.isRunning = true;
    }

    // As the loader does on shutdown.
    public static void Stop()
    {
        foreach (BaseUnityPlugin p in plugins) UnityEngine.Object.DestroyImmediate(p.gameObject);
    }

    static Transform Window()
    {
        Transform win = UIRoot.instance.uiGame.transform.Find("Calculator");
        return win != null && win.gameObject.activeInHierarchy ? win : null;
    }

    // The window's keys in order, and what each says.
    static IEnumerable<Button> Keys(Transform win) { return win.Cast<Transform>().Select(t => t.GetComponent<Button>()).Where(b => b != null); }
    static string Label(Button key) { return key.gameObject.GetComponentInChildren<Text>().text; }

    // One line of input is one frame; returns what is printed for it.
    public static string Step(string line)
    {
        string[] words = line.Split(' ', 2);
        string arg = words.Length > 1 ? words[1] : "";
        Transform ui = UIRoot.instance.uiGame.transform, win = Window();
        IEnumerable<KeyCode> keys = new KeyCode[0];
        string typed = "", said = "";
        switch (words[0])
        {
            case "keys": keys = arg.Split('+').Select(Enum.Parse<KeyCode>); break;
            case "type": typed = arg.Replace("\\b", "\b"); break;
            case "click":
                Button button = win == null ? null : arg == "close" ? win.Find("panel-bg/btn-box/close-wnd-btn").GetComponent<Button>()
                    : Keys(win).FirstOrDefault(b => Label(b) == arg);
                if (button == null) said = "no key " + arg + "\n";
                else button.onClick.Invoke();
                break;
            case "focus": EventSystem.current.SetSelectedGameObject(ui.Find("search-field").gameObject); break;
            case "select": EventSystem.current.SetSelectedGameObject(ui.Find("build-button").gameObject); break;
            case "unfocus": EventSystem.current.SetSelectedGameObject(null); break;
            case "pause": GameMain.isPaused = true; break;
            case "resume": GameMain.isPaused = false; break;
            case "look":
                said = win == null ? "no window\n" : win.Find("panel-bg/title-text").GetComponent<Text>().text + ": "
                    + string.Join(", ", Keys(win).Select(Label)) + "\n";
                break;
        }
        Engine.Frame(keys, typed);

        string game = " | game read: " + (UIRoot.instance.keysRead.Count == 0 ? "-" : string.Join(" ", UIRoot.instance.keysRead))
            + " | inputing: " + (VFInput.inputing ? "yes" : "no");
        if ((win = Window()) == null) return said + "closed" + game;
        Text top = win.Find("card/label-1").GetComponent<Text>(), main = win.Find("card/value-1").GetComponent<Text>();
        bool error = top.color.Equals((Color)new Color32(255, 150, 130, 255));
        return said + "open: \"" + top.text + "\"" + (error ? " (error)" : "") + " / \"" + main.text + "\" (font " + main.fontSize + ")" + game;
    }
}
