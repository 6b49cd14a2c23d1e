using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in as the example loads it, driven with the example's own lines.
public class JobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own config folder.
    /// </summary>
    readonly string config = Directory.CreateTempSubdirectory().FullName;

    public JobTests() { Program.Start(config); }

    public void Dispose()
    {
        Program.Stop();
        // One more frame flushes destroys deferred during Stop before the folder is removed.
        Engine.Frame(new KeyCode[0], "");
        Directory.Delete(config, true);
    }

    static string Step(string line) { return Program.Step(line); }

    // Opens the window on a cleared sum.
    static string Open()
    {
        Step("keys LeftAlt+C");
        // Delete is a new press in this frame, so it clears the sum, and its output is returned.
        return Step("keys Delete");
    }

    static bool Patched()
    {
        return Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains("bug.dsp.pocketcalc"));
    }

    [Fact]
    public void LoadBindsHotkeyAndPatchesUntilDestroyed()
    {
        // The first Bind wrote the default with its description, printed main key first.
        Assert.Contains("# Opens and closes the calculator.\nHotkey = C + LeftAlt\n", File.ReadAllText(Path.Combine(config, "bug.dsp.pocketcalc.cfg")));
        Assert.True(Patched());
        Open();
        Program.Stop();
        Engine.Frame(new KeyCode[0], "");
        Assert.False(Patched());
        Assert.Null(UIRoot.instance.uiGame.transform.Find("Calculator"));
    }

    [Fact]
    public void HotkeyEscapeAndCloseButtonToggleTheWindow()
    {
        Assert.StartsWith("open: \"\" / \"0\"", Open());
        Assert.StartsWith("Calculator: Clear (Del), Back, /, 7, 8, 9, *, 4, 5, 6, -, 1, 2, 3, +, 0, ., =\n", Step("look"));
        Transform win = UIRoot.instance.uiGame.transform.Find("Calculator");
        Assert.Equal(new[] { "panel-bg", "card" }, win.Cast<Transform>().Select(t => t.name).Take(2));
        Assert.Equal(20, win.Cast<Transform>().Count());
        Assert.Null(win.Find("panel-bg/btn-box/menu-wnd-btn"));
        Step("type 7");
        Assert.StartsWith("closed", Step("keys LeftAlt+C"));
        // Releases Alt+C so that it goes down again next frame. The typed 7 survives closing.
        Step("");
        Assert.StartsWith("open: \"\" / \"7\"", Step("keys LeftAlt+C"));
        Assert.StartsWith("closed", Step("keys Escape"));
        Step("keys LeftAlt+C");
        Assert.StartsWith("closed", Step("click close"));
        Step("pause");
        // A paused game ignores the hotkey.
        Assert.StartsWith("closed", Step("keys LeftAlt+C"));
    }

    [Fact]
    public void TypingShowsSumAboveEntry()
    {
        Open();
        Assert.StartsWith("open: \"\" / \"12+3*4\" (font 28)", Step("type 12+3*4"));
        Step("type \\b");
        Assert.StartsWith("open: \"12+3 =\" / \"15\"", Step("keys Return"));
        Step("type *2");
        Assert.StartsWith("open: \"15*2 =\" / \"30\"", Step("keys KeypadEnter"));
        Assert.StartsWith("open: \"\" / \"0\"", Step("keys Delete"));
        // The font is 28 for a short entry, 20 at 15 characters and 16 at 21. At 34 characters
        // only the last 30 show, after an ellipsis.
        Assert.StartsWith("open: \"\" / \"123456789012345\" (font 20)", Step("type 123456789012345"));
        Assert.StartsWith("open: \"\" / \"123456789012345123456\" (font 16)", Step("type 123456"));
        Assert.StartsWith("open: \"\" / \"…567890123451234561234567890123\" (font 16)", Step("type 1234567890123"));
        Step("keys Delete");
        Step("type 5/0");
        Assert.StartsWith("open: \"Cannot divide by zero\" (error) / \"5/0\"", Step("keys Return"));
        Assert.StartsWith("open: \"\" / \"5/\" ", Step("type \\b"));
    }

    [Fact]
    public void OnScreenKeysEditTheSameSum()
    {
        Open();
        foreach (string key in "9 8 / 4 - 1 . 5 * 2 + 3 6 7 0 Back".Split(' ')) Step("click " + key);
        Assert.StartsWith("open: \"\" / \"98/4-1.5*2+367\"", Step(""));
        Assert.StartsWith("open: \"98/4-1.5*2+367 =\" / \"388.5\"", Step("click ="));
        Step("type +1");
        Assert.StartsWith("open: \"388.5+1 =\" / \"389.5\"", Step("keys Return"));
        Assert.StartsWith("open: \"\" / \"0\"", Step("click Clear (Del)"));
        Assert.StartsWith("no key %\n", Step("click %"));
    }

    [Fact]
    public void EditedHotkeyReplacesTheDefault()
    {
        Program.Stop();
        File.WriteAllText(Path.Combine(config, "bug.dsp.pocketcalc.cfg"), "[General]\nHotkey = K + LeftControl\n");
        Program.Start(config);
        Assert.StartsWith("closed", Step("keys LeftAlt+C"));
        Assert.StartsWith("open", Step("keys LeftControl+K"));
    }

    [Fact]
    public void OpenWindowHidesKeyboardFromGame()
    {
        Open();
        // While the window is open the game reads only modifiers and the mouse, not A or 5.
        Assert.EndsWith("game read: LeftShift LeftAlt Mouse0 | inputing: yes", Step("keys A+Alpha5+LeftAlt+LeftShift+Mouse0"));
        Assert.False(Input.GetKey(KeyCode.A));
        Assert.True(Input.GetKey(KeyCode.LeftAlt));
        Step("");
        // A was hidden going down, so its release is hidden too.
        Assert.False(Input.GetKeyUp(KeyCode.A));
        Step("select");
        // Selecting a game button is refused while the window is open.
        Assert.Null(EventSystem.current.currentSelectedGameObject);
    }

    [Fact]
    public void CalculatorReadsKeysItBlocks()
    {
        Open();
        Step("type 2*3");
        // Return reaches the calculator but not the game.
        Assert.Equal("open: \"2*3 =\" / \"6\" (font 28) | game read: - | inputing: yes", Step("keys Return"));
    }

    [Fact]
    public void ClosingKeyStaysBlockedUntilReleased()
    {
        Open();
        Step("keys Escape");
        // Escape held over from the previous frame is no new press. The key that closed the window
        // stays hidden until released, and only a fresh press after that reaches the game.
        Step("keys Escape");
        Assert.False(Input.GetKey(KeyCode.Escape));
        Step("");
        Assert.EndsWith("game read: Escape | inputing: no", Step("keys Escape"));
        Step("keys LeftAlt+C");
        Step("");
        Assert.EndsWith("game read: LeftAlt | inputing: yes", Step("keys LeftAlt+C"));
        Step("keys C");
        Assert.False(Input.GetKey(KeyCode.C));
        Step("");
        Assert.EndsWith("game read: C | inputing: no", Step("keys C"));
    }

    [Fact]
    public void FocusedGameFieldGetsTheKeys()
    {
        Open();
        Step("focus");
        // With a game field focused, typed text skips the calculator and letters reach the game.
        Assert.StartsWith("open: \"\" / \"0\"", Step("type 9"));
        Assert.EndsWith("game read: A | inputing: yes", Step("keys A"));
        Assert.Equal("search-field", EventSystem.current.currentSelectedGameObject.name);
    }

    [Fact]
    public void NothingFilteredAfterDestroy()
    {
        Open();
        Program.Stop();
        // After Stop nothing filters Input, so A reads as down.
        Engine.Frame(new[] { KeyCode.A }, "");
        Assert.True(Input.GetKeyDown(KeyCode.A));
    }
}
