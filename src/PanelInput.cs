using UnityEngine;

namespace PeldeBex.Stoker;

/// <summary>
/// Reads game keys for the rules panel.
/// </summary>
internal static class PanelInput
{
    /// <summary>
    /// Positive while this assembly's own code is asking the game about a key.
    /// </summary>
    internal static int Bypass;

    /// <summary>
    /// Whether <paramref name="key"/> went down this frame, as the game reports it. No key is never down.
    /// </summary>
    internal static bool KeyDown(KeyCode key)
    {
        if (key == KeyCode.None)
        {
            return false;
        }

        // A counter rather than a flag, so nested queries stay raised. The finally lowers it even
        // when the game's call throws.
        Bypass++;
        try
        {
            return ZInput.GetKeyDown(key, false);
        }
        finally
        {
            Bypass--;
        }
    }
}
