/*
 * Maps key-name strings to WindowsInput virtual key codes, each tagged as modifier or not, so that
 * a key combination written as names can be split into its modifiers and its other keys. Convert
 * returns a single code, and ConvertMany filters a whole array by that tag.
 */
using System.Collections.Generic;
using System.Windows;
using WindowsInput.Native;

using static WindowsInput.Native.VirtualKeyCode;

namespace TalkMouseUiCore
{
    internal class StringToKeycode
    {
        /// <summary>
        /// Pairs a virtual key code with whether it counts as a modifier; ConvertMany filters on
        /// isModifier.
        /// </summary>
        public struct KeyCode
        {
            public VirtualKeyCode code;
            public bool isModifier;

            public KeyCode(VirtualKeyCode code, bool isModifier)
            {
                this.code = code;
                this.isModifier = isModifier;
            }
        }

        /// <summary>
        /// Looks the name up by exact, case-sensitive match. A name missing from conversionDict,
        /// such as "a" or "VK_RSHIFT", throws KeyNotFoundException.
        /// </summary>
        public static VirtualKeyCode Convert(string str)
        {
            return conversionDict[str].code;
        }
        /// <summary>
        /// Returns, in input order, the codes whose modifier flag equals getModifiers, so calling
        /// it with false and then true splits a combination. For {"VK_CONTROL", "C"} it returns
        /// [VK_C] by default and [CONTROL] with getModifiers true. Duplicates are kept and an empty
        /// array gives an empty list. An unknown name throws KeyNotFoundException, as in Convert.
        /// </summary>
        public static List<VirtualKeyCode> ConvertMany(string[] strings, bool getModifiers = false)
        {
            var temp = new List<VirtualKeyCode>();
            foreach (var str in strings)
            {
                var keyCode = conversionDict[str];
                if (keyCode.isModifier == getModifiers)
                {
                    temp.Add(keyCode.code);
                }
            }
            return temp;
        }

        /// <summary>
        /// Digits and letters are keyed by the bare character, and every other entry by its VK_
        /// name. Only VK_CONTROL, VK_LWIN, VK_LSHIFT and VK_LMENU are marked as modifiers. The
        /// initializer adds the entries one by one, so a repeated key throws when the class is
        /// first used.
        /// </summary>
        public static Dictionary<string, KeyCode> conversionDict = new Dictionary<string, KeyCode>
        {
            { "VK_BACK", new KeyCode(BACK, false) },
            { "VK_TAB", new KeyCode(TAB, false) },
            { "VK_RETURN", new KeyCode(RETURN, false) },
            { "VK_CONTROL", new KeyCode(CONTROL, true) },
            { "VK_ESCAPE", new KeyCode(ESCAPE, false) },
            { "VK_SPACE", new KeyCode(SPACE, false) },
            { "VK_PRIOR", new KeyCode(PRIOR, false) },
            { "VK_NEXT", new KeyCode(NEXT, false) },
            { "VK_END", new KeyCode(END, false) },
            { "VK_HOME", new KeyCode(HOME, false) },
            { "VK_LEFT", new KeyCode(LEFT, false) },
            { "VK_UP", new KeyCode(UP, false) },
            { "VK_RIGHT", new KeyCode(RIGHT, false) },
            { "VK_DOWN", new KeyCode(DOWN, false) },
            { "VK_SNAPSHOT", new KeyCode(SNAPSHOT, false) },
            { "VK_INSERT", new KeyCode(INSERT, false) },
            { "VK_DELETE", new KeyCode(DELETE, false) },
            { "0", new KeyCode(VK_0, false) },
            { "1", new KeyCode(VK_1, false) },
            { "2", new KeyCode(VK_2, false) },
            { "3", new KeyCode(VK_3, false) },
            { "4", new KeyCode(VK_4, false) },
            { "5", new KeyCode(VK_5, false) },
            { "6", new KeyCode(VK_6, false) },
            { "7", new KeyCode(VK_7, false) },
            { "8", new KeyCode(VK_8, false) },
            { "9", new KeyCode(VK_9, false) },
            { "A", new KeyCode(VK_A, false) },
            { "B", new KeyCode(VK_B, false) },
            { "C", new KeyCode(VK_C, false) },
            { "D", new KeyCode(VK_D, false) },
            { "E", new KeyCode(VK_E, false) },
            { "F", new KeyCode(VK_F, false) },
            { "G", new KeyCode(VK_G, false) },
            { "H", new KeyCode(VK_H, false) },
            { "I", new KeyCode(VK_I, false) },
            { "J", new KeyCode(VK_J, false) },
            { "K", new KeyCode(VK_K, false) },
            { "L", new KeyCode(VK_L, false) },
            { "M", new KeyCode(VK_M, false) },
            { "N", new KeyCode(VK_N, false) },
            { "O", new KeyCode(VK_O, false) },
            { "P", new KeyCode(VK_P, false) },
            { "Q", new KeyCode(VK_Q, false) },
            { "R", new KeyCode(VK_R, false) },
            { "S", new KeyCode(VK_S, false) },
            { "T", new KeyCode(VK_T, false) },
            { "U", new KeyCode(VK_U, false) },
            { "V", new KeyCode(VK_V, false) },
            { "W", new KeyCode(VK_W, false) },
            { "X", new KeyCode(VK_X, false) },
            { "Y", new KeyCode(VK_Y, false) },
            { "Z", new KeyCode(VK_Z, false) },
            { "VK_LWIN", new KeyCode(LWIN, true) },
            { "VK_MULTIPLY", new KeyCode(MULTIPLY, false) },
            { "VK_ADD", new KeyCode(ADD, false) },
            { "VK_SEPARATOR", new KeyCode(SEPARATOR, false) },
            { "VK_SUBTRACT", new KeyCode(SUBTRACT, false) },
            { "VK_DECIMAL", new KeyCode(DECIMAL, false) },
            { "VK_DIVIDE", new KeyCode(DIVIDE, false) },
            { "VK_F1", new KeyCode(F1, false) },
            { "VK_F2", new KeyCode(F2, false) },
            { "VK_F3", new KeyCode(F3, false) },
            { "VK_F4", new KeyCode(F4, false) },
            { "VK_F5", new KeyCode(F5, false) },
            { "VK_F6", new KeyCode(F6, false) },
            { "VK_F7", new KeyCode(F7, false) },
            { "VK_F8", new KeyCode(F8, false) },
            { "VK_F9", new KeyCode(F9, false) },
            { "VK_F10", new KeyCode(F10, false) },
            { "VK_F11", new KeyCode(F11, false) },
            { "VK_F12", new KeyCode(F12, false) },
            { "VK_LSHIFT", new KeyCode(LSHIFT, true) },
            { "VK_LMENU", new KeyCode(LMENU, true) },
            { "VK_OEM_PLUS", new KeyCode(OEM_PLUS, false) },
            { "VK_OEM_COMMA", new KeyCode(OEM_COMMA, false) },
            { "VK_OEM_MINUS", new KeyCode(OEM_MINUS, false) },
            { "VK_OEM_PERIOD", new KeyCode(OEM_PERIOD, false) },
        };
    }
}
