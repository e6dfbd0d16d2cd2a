// Stand-in for the Plugin.Maui.KeyListener package (not served here): key presses for the pages and
// popups that carry a KeyboardBehavior; the host stand-in delivers them with SendKey.
namespace Plugin.Maui.KeyListener;

public class KeyboardBehavior : Behavior<VisualElement>
{
    // Every behavior attached to an element, in the order they were attached.
    static readonly List<(KeyboardBehavior Behavior, VisualElement Element)> attached = [];

    public event EventHandler<KeyPressedEventArgs>? KeyDown;

    public event EventHandler<KeyPressedEventArgs>? KeyUp;

    protected override void OnAttachedTo(VisualElement bindable)
    {
        base.OnAttachedTo(bindable);
        lock (attached)
            attached.Add((this, bindable));
    }

    protected override void OnDetachingFrom(VisualElement bindable)
    {
        lock (attached)
            attached.Remove((this, bindable));
        base.OnDetachingFrom(bindable);
    }

    /// The platform's part: one press of a key, raised as KeyDown and then KeyUp on every behavior
    /// attached to an element that `to` accepts (all when null), in the order they were attached; a
    /// behavior detached meanwhile gets no more events. Without keyChar, letters give their upper-case
    /// character (as their virtual-key code does), digit keys their digit, Space a blank, and Enter,
    /// Escape and Backspace their control characters.
    /// Returns whether a handler set Handled before returning.
    public static bool SendKey(KeyboardKeys key, KeyboardModifiers modifiers = default, char keyChar = '\0',
        Func<VisualElement, bool>? to = null)
    {
        if (keyChar == '\0')
            keyChar = key switch
            {
                >= KeyboardKeys.A and <= KeyboardKeys.Z => (char)('A' + (key - KeyboardKeys.A)),
                >= KeyboardKeys.Number0 and <= KeyboardKeys.Number9 => (char)('0' + (key - KeyboardKeys.Number0)),
                >= KeyboardKeys.NumPad0 and <= KeyboardKeys.NumPad9 => (char)('0' + (key - KeyboardKeys.NumPad0)),
                KeyboardKeys.Space => ' ',
                KeyboardKeys.Enter or KeyboardKeys.NumPadEnter => '\r',
                KeyboardKeys.Escape => '\u001B',
                KeyboardKeys.Backspace => '\b',
                _ => '\0',
            };
        List<(KeyboardBehavior Behavior, VisualElement Element)> targets;
        lock (attached)
            targets = attached.Where(a => to == null || to(a.Element)).ToList();
        bool handled = false;
        foreach (bool down in new[] { true, false })
            foreach ((KeyboardBehavior behavior, VisualElement element) in targets)
            {
                lock (attached)
                    if (!attached.Contains((behavior, element)))
                        continue;
                KeyPressedEventArgs args = new(key, modifiers, keyChar);
                (down ? behavior.KeyDown : behavior.KeyUp)?.Invoke(element, args);
                handled |= args.Handled;
            }
        return handled;
    }
}

public class KeyPressedEventArgs : EventArgs
{
    public KeyPressedEventArgs(KeyboardKeys key, KeyboardModifiers modifiers, char keyChar)
    {
        Key = key;
        Modifiers = modifiers;
        KeyChar = keyChar;
    }

    public KeyboardKeys Key { get; }

    public KeyboardModifiers Modifiers { get; }

    public char KeyChar { get; }

    public bool Handled { get; set; }
}

[Flags]
public enum KeyboardModifiers
{
    Ctrl = 1,
    Shift = 2,
    Alt = 4,
    Command = 8,
}

// The keys the program names; 0 is a key without a name here. A..Z stay in a row (MainPage tests a range).
public enum KeyboardKeys
{
    Escape = 1, Enter, NumPadEnter, Space, Backspace, Delete, Clear, Add, Ctrl, At, Power, Save, SoftRight,
    Left, Right, Up, Down, PageUp, PageDown, Home, End,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Number0, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
    NumPad0, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
}
