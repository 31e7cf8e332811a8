using Godot;
using System.Collections.Generic;

namespace I76.Game.Ui
{
    /// <summary>
    /// Tracks which inputs are currently down, so a held key or button counts as one skip press,
    /// not a new one each repeat.
    /// </summary>
    public sealed class MovieSkipGate
    {
        private readonly HashSet<string> _down = new();

        // Inputs held down at the instant playback begins do not count —
        // otherwise the Enter that selected Start Game, still held on the
        // menu's changeScene frame, skips the episode video before it shows.
        public void HeldAtStart(IEnumerable<string> inputs)
        {
            foreach (var i in inputs)
            {
                _down.Add(i);
            }
        }

        /// <summary>
        /// True only on a fresh press. An input marked by HeldAtStart, or pressed and not yet
        /// released, returns false until Release clears it.
        /// </summary>
        public bool Press(string input)
        {
            return _down.Add(input);
        }

        public void Release(string input)
        {
            _down.Remove(input);
        }

        /// <summary>
        /// Only the left, right and middle buttons skip. Wheel and extra buttons are ignored.
        /// </summary>
        public static bool SkipsWith(int mouseButton)
        {
            return mouseButton == (int)MouseButton.Left
                || mouseButton == (int)MouseButton.Right
                || mouseButton == (int)MouseButton.Middle;
        }
    }
}
