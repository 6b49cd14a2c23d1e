/*
 * Stand-in for the game that loads the plug-in, which cannot be had here: its run state, its
 * input state, and a UI holding the power generator window that Plugin.Build clones, one of the
 * game's text fields and one of its buttons. GameMain.Setup builds it; each frame UIRoot updates
 * the game's input state and reads its hotkeys, as the game does.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class GameMain
{
    public static bool isRunning, isPaused;

    // A fresh game, not yet running, in place of any earlier one.
    public static void Setup()
    {
        if (UIRoot.instance != null) UnityEngine.Object.DestroyImmediate(UIRoot.instance.gameObject);
        isRunning = isPaused = VFInput.inputing = false;
        GameObject root = new GameObject("UIRoot", typeof(UIRoot), typeof(EventSystem));
        UIRoot.instance = root.GetComponent<UIRoot>();
        EventSystem.current = root.GetComponent<EventSystem>();
        GameObject game = Add(root.transform, "Game UI", typeof(UIGame));
        UIRoot.instance.uiGame = game.GetComponent<UIGame>();
        Add(game.transform, "search-field", typeof(Text));
        Add(game.transform, "build-button", typeof(Image), typeof(Button));

        GameObject win = Add(game.transform, "Power Generator Window", typeof(UIPowerGeneratorWindow));
        UIRoot.instance.uiGame.generatorWindow = win.GetComponent<UIPowerGeneratorWindow>();
        Transform panel = Add(win.transform, "panel-bg", typeof(Image)).transform;
        Label(Add(panel, "title-text", typeof(Text)), "Power Generator");
        Transform box = Add(panel, "btn-box").transform;
        Add(box, "menu-wnd-btn", typeof(Image), typeof(Button));
        Add(box, "close-wnd-btn", typeof(Image), typeof(Button));
        Transform desc = Add(Add(win.transform, "power-network-desc").transform, "desc-group").transform;
        Label(Add(desc, "label-1", typeof(Text)), "Power network");
        Add(desc, "value-1", typeof(Text));
        GameObject button = Add(Add(win.transform, "ray-receiver").transform, "switch-button-1", typeof(Image), typeof(Button), typeof(UIButton));
        GameObject text = Add(button.transform, "text", typeof(Text));
        Label(text, "Switch");
        button.GetComponent<UIButton>().transitions = new[] {
            new UIButton.Transition { target = button.GetComponent<Image>() },
            new UIButton.Transition { target = text.GetComponent<Text>() },
        };
        Add(win.transform, "fuel-group", typeof(Image));
    }

    static GameObject Add(Transform parent, string name, params Type[] components)
    {
        List<Type> types = new List<Type>(components) { typeof(RectTransform) };
        GameObject go = new GameObject(name, types.ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }

    static void Label(GameObject go, string text) { go.AddComponent<Localizer>().text = text; }
}

public static class DSPGame
{
    public static bool IsMenuDemo;
}

public static class VFInput
{
    public static bool inputing;

    // Called by the game each frame: the keyboard is taken while one of its text fields is selected.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateGameStates()
    {
        GameObject selected = EventSystem.current.currentSelectedGameObject;
        inputing = selected != null && selected.GetComponent<Text>() != null;
    }
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
    // The keys the game read as down this frame.
    public readonly List<KeyCode> keysRead = new List<KeyCode>();

    void Update()
    {
        VFInput.UpdateGameStates();
        keysRead.Clear();
        foreach (KeyCode key in Enum.GetValues<KeyCode>()) if (Input.GetKeyDown(key)) keysRead.Add(key);
    }
}

public class UIGame : MonoBehaviour
{
    public bool active = true;
    public UIPowerGeneratorWindow generatorWindow;
}

public class UIPowerGeneratorWindow : MonoBehaviour { }

public class UIButton : MonoBehaviour
{
    public struct Tips { public string tipTitle, tipText; }

    public class Transition
    {
        public Graphic target;
        public Color normalColor, disabledColor, mouseoverColor, pressedColor, highlightColorOverride;
        public bool alphaOnly;
        public float mouseoverSize, pressedSize, highlightSizeMultiplier;
    }

    public Tips tips;
    public Transition[] transitions;
    public bool highlighted;
}

// Puts the text in the player's language on its Text each frame.
public class Localizer : MonoBehaviour
{
    public string text;

    void Update() { GetComponent<Text>().text = text; }
}
