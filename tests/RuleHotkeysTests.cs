/*
 * Checks Hotkeys: key names turned into Windows virtual-key codes, comma-separated binding lists,
 * display names, and press detection. A name that cannot be mapped gives code 0, never fires, and
 * is logged as unsupported once, however often it is used. Pressed reports the down edge of each
 * key separately. While the engine is unfocused, key, cursor and wheel queries all report nothing.
 */
using System.Linq;
using Host;
using UnityEngine.InputSystem;
using Xunit;

namespace VRisingVR.Tests;

public class RuleHotkeysTests
{
    /// <summary>
    /// Each name maps to its standard Windows virtual-key code, for example 0x7B for F12 and 0x06
    /// for the forward mouse button. A result of 0 means the name is rejected.
    /// </summary>
    [Theory]
    [InlineData(" z ", 0x5A)]             // letter, any case, trimmed
    [InlineData("f12", 0x7B)]             // F-key, any case
    [InlineData("0", 0x30)]               // lone 0 is Digit0, not the entry before Digit1
    [InlineData("7", 0x37)]               // lone 1..9
    [InlineData("Digit0", 0x30)]
    [InlineData("Digit9", 0x39)]
    [InlineData("Numpad3", 0x63)]
    [InlineData("Backquote", 0xC0)]       // punctuation table
    [InlineData("mouseforward", 0x06)]
    [InlineData("65", 0)]                 // bare numbers are not raw enum values
    [InlineData("A,B", 0)]                // comma text is not a flags combination
    [InlineData("LeftShift", 0)]          // a Key with no mapping
    [InlineData("Nonsense", 0)]
    [InlineData("  ", 0)]
    public void ToVirtualKeyByName(string name, int vk) => Assert.Equal(vk, Hotkeys.ToVirtualKey(name));

    /// <summary>
    /// IMESelected has no mapping, so three calls give no press and only one warning. Bogus7
    /// appears twice in one binding and once alone, yet it is also warned about once.
    /// </summary>
    [Fact]
    public void UnsupportedKeysNeverFireAndWarnOnce()
    {
        Harness.Fresh();
        for (int i = 0; i < 3; i++) Assert.False(Hotkeys.Pressed(Key.IMESelected));
        Assert.False(Hotkeys.Pressed("Bogus7, Bogus7"));
        Assert.False(Hotkeys.Pressed("Bogus7"));
        Assert.Single(Harness.Log, l => l.Contains("Hotkey 'IMESelected' is not supported"));
        Assert.Single(Harness.Log, l => l.Contains("Hotkey 'Bogus7' is not supported"));
    }

    /// <summary>
    /// ParseBinding is private and reached through the harness. "G" and "g" collapse into one 0x47,
    /// the empty entry is skipped, and the space splits "G Bogus8" into a duplicate G and an
    /// unsupported name. The remaining codes keep their first-seen order.
    /// </summary>
    [Fact]
    public void BindingListsKeepEachKeyOnce()
    {
        Harness.Fresh();
        var codes = (int[])Harness.Call(typeof(Hotkeys), "ParseBinding", "G, g ,MouseBack,,G Bogus8");
        Assert.Equal(new[] { 0x47, 0x05 }, codes);
        Assert.True(Hotkeys.Uses("G, MouseBack", 0x05));
        Assert.False(Hotkeys.Uses("G, MouseBack", 0x48));
        // Bogus8 maps to 0, and Uses still reports false for code 0. A null binding is also false.
        Assert.False(Hotkeys.Uses("Bogus8", 0));       // nothing matches the "no key" code
        Assert.False(Hotkeys.Uses(null, 0x47));
        Assert.Single(Harness.Log, l => l.Contains("Hotkey 'Bogus8' is not supported"));
    }

    /// <summary>
    /// Digit keys and Backquote show as their characters, while numpad keys keep their names.
    /// Several keys are joined with "or", and a list with no keys shows "(none)".
    /// </summary>
    [Theory]
    [InlineData("Digit0", "0")]
    [InlineData("Backquote", "`")]
    [InlineData("Numpad0", "Numpad0")]
    [InlineData("G, MouseBack", "G or MouseBack")]
    [InlineData(" , ", "(none)")]
    public void DisplayNames(string binding, string shown) => Assert.Equal(shown, Hotkeys.DisplayName(binding));

    /// <summary>
    /// Each key of a binding has its own edge, so K still fires after MouseForward has been
    /// consumed. When focus returns with F1 still held, that counts as a new press.
    /// </summary>
    [Fact]
    public void PressedFiresOnTheDownEdgeOfEachKeyWhileFocused()
    {
        Harness.Fresh();
        const string binding = "K, MouseForward";
        try
        {
            Desktop.KeyDown("F1");
            Assert.True(Hotkeys.Pressed(Key.F1));
            Assert.False(Hotkeys.Pressed(Key.F1));             // still held
            Desktop.KeyUp("F1");
            Assert.False(Hotkeys.Pressed(Key.F1));
            Desktop.KeyDown("MouseForward");
            Assert.True(Hotkeys.Pressed(binding));
            Assert.False(Hotkeys.Pressed(binding));
            Desktop.KeyDown("K");                               // a second key of the binding has its own edge
            Assert.True(Hotkeys.Pressed(binding));

            Desktop.KeyDown("F1");
            Desktop.SetCursor(10, 20);
            Engine.Focused = false;
            Assert.False(Hotkeys.Pressed(Key.F1));
            Assert.False(Hotkeys.IsDown(binding));
            Assert.False(Hotkeys.TryGetCursor(out _, out _));
            Assert.Equal(0f, Hotkeys.WheelNotches());
            Engine.Focused = true;                               // held through the focus change: a fresh press
            Assert.True(Hotkeys.Pressed(Key.F1));
            Assert.True(Hotkeys.TryGetCursor(out int x, out int y));
            Assert.Equal((10, 20), (x, y));
        }
        finally
        {
            // Focus is restored and the desktop reset. Pressed is then called once per key, so the
            // stored edge state sees the released keys before later tests run.
            Engine.Focused = true;
            Desktop.Reset();
            Hotkeys.Pressed(Key.F1);
            Hotkeys.Pressed(binding);
        }
    }
}
