namespace BelviRa.Capture;

/// <summary>Modifier keys for a global <see cref="HotkeyBinding"/>; combine with <c>|</c>.</summary>
[Flags]
public enum HotkeyModifiers
{
    /// <summary>No modifier.</summary>
    None = 0,

    /// <summary>Alt.</summary>
    Alt = 0x0001,

    /// <summary>Ctrl.</summary>
    Control = 0x0002,

    /// <summary>Shift.</summary>
    Shift = 0x0004,

    /// <summary>Win (the Windows logo key).</summary>
    Win = 0x0008,
}
