/*
 * The static constructor fills two tables once: Codes maps a WPF Key to its set-1 scan code, and
 * Names maps each scan code back to the name that Label shows. Letters are added a keyboard row at
 * a time from the row's first code, because the keys along a row have consecutive codes.
 */
namespace DalraRio
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Input;

    /// <summary>
    /// The keyboard keys a binding may use, with their set-1 scan codes (0xE0 prefix for extended
    /// keys). Escape cancels a rebinding and the backtick key locks the mouse, so neither is here.
    /// </summary>
    public static class PhysicalKeys
    {
        public static readonly Dictionary<Key, int> Codes = new Dictionary<Key, int>();
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();

        static PhysicalKeys()
        {
            // Row gives the letter at index i the code first + i, so Q to P become 0x10 to 0x19, A
            // to L become 0x1E to 0x26, and Z to M become 0x2C to 0x32.
            Row("QWERTYUIOP", 0x10);
            Row("ASDFGHJKL", 0x1E);
            Row("ZXCVBNM", 0x2C);
            // Key.D1 to Key.D9 follow Key.D0 in the enum and take codes 0x02 to 0x0A. Zero sits
            // after nine on the row, so it is added on its own with 0x0B.
            for (int digit = 1; digit <= 9; digit++)
            {
                Add(Key.D0 + digit, digit + 1, digit.ToString());
            }
            Add(Key.D0, 0x0B, "0");
            for (int number = 1; number <= 10; number++)
            {
                // F1 to F10 become 0x3B to 0x44. F11 and F12 do not follow on from these, so they
                // are added by hand.
                Add(Key.F1 + number - 1, 0x3A + number, "F" + number);
            }
            Add(Key.F11, 0x57, "F11");
            Add(Key.F12, 0x58, "F12");
            Add(Key.Space, 0x39, "Space");
            Add(Key.Tab, 0x0F, "Tab");
            Add(Key.Enter, 0x1C, "Enter");
            Add(Key.Back, 0x0E, "Backspace");
            Add(Key.CapsLock, 0x3A, "Caps Lock");
            Add(Key.LeftShift, 0x2A, "Left Shift");
            Add(Key.RightShift, 0x36, "Right Shift");
            Add(Key.LeftCtrl, 0x1D, "Left Ctrl");
            // The 0xE0 prefix sits in the high byte, so Label prints these codes as four hex
            // digits, such as "E048".
            Add(Key.Up, 0xE048, "Up");
            Add(Key.Left, 0xE04B, "Left");
            Add(Key.Right, 0xE04D, "Right");
            Add(Key.Down, 0xE050, "Down");
        }

        private static void Row(string letters, int first)
        {
            for (int i = 0; i < letters.Length; i++)
            {
                Add((Key)Enum.Parse(typeof(Key), letters.Substring(i, 1)), first + i, letters.Substring(i, 1));
            }
        }

        private static void Add(Key key, int scan, string name)
        {
            // The indexer overwrites rather than throwing, so if a key or a code is added again,
            // the last call wins.
            Codes[key] = scan;
            Names[scan] = name;
        }

        public static string Label(int scan)
        {
            string name;
            // A code not in the table, such as 0x47, gives "Scan 47". X2 pads to two digits, so
            // 0x5 gives "Scan 05".
            return Names.TryGetValue(scan, out name) ? name : "Scan " + scan.ToString("X2");
        }
    }
}
