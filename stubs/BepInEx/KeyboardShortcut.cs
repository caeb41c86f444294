// Stand-in for BepInEx's keyboard shortcut setting: a main key plus held modifiers, read through
// UnityEngine.Input, and written in a .cfg as text such as "K" or "F + LeftAlt".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        /// <summary>True in the frame the main key goes down while every modifier is held; never for an unset key.</summary>
        public bool IsDown() => MainKey != default && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>Reads the text ToString writes; an empty text is an unset shortcut.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut() : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
