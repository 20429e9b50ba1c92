/*
 * Translates game key codes to and from Windows virtual-key codes and gives each code a Russian
 * display label; the game codes are keyboard scan codes, with extended keys stored as the code
 * plus 128. Labels covers keyboard codes, mouse codes from 256 up, and -1 for an unassigned
 * binding. ToVirtual and FromVirtual check a fixed paired table first and fall back to
 * MapVirtualKeyEx with the current thread's keyboard layout. ControlBinding holds one configurable
 * binding's identity and where its key is stored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal static class ControlKeys {
    [DllImport("user32.dll")] static extern uint MapVirtualKeyEx(uint code, uint mapType, IntPtr layout);
    [DllImport("user32.dll")] static extern IntPtr GetKeyboardLayout(uint thread);
    /// <summary>
    /// Builds the labels: named keys are listed inline, then the letter and digit rows are filled
    /// by position; for example, the digit row starts at code 2, so '1' is 2 and '=' is 13.
    /// </summary>
    static Dictionary<int, string> Create() {
        var names = new Dictionary<int, string> {
            {-1,"Не назначено"},{1,"Esc"},{14,"Backspace"},{15,"Tab"},{28,"Enter"},{29,"Левый Ctrl"},
            {42,"Левый Shift"},{54,"Правый Shift"},{55,"Num *"},{56,"Левый Alt"},{57,"Пробел"},{58,"Caps Lock"},
            {69,"Num Lock"},{70,"Scroll Lock"},{71,"Num 7"},{72,"Num 8"},{73,"Num 9"},{74,"Num −"},{75,"Num 4"},
            {76,"Num 5"},{77,"Num 6"},{78,"Num +"},{79,"Num 1"},{80,"Num 2"},{81,"Num 3"},{82,"Num 0"},
            {83,"Num ."},{86,"Дополнительная клавиша ISO"},{87,"F11"},{88,"F12"},{100,"F13"},{101,"F14"},{102,"F15"},
            {156,"Num Enter"},{157,"Правый Ctrl"},{181,"Num /"},{183,"Print Screen"},{184,"Правый Alt"},{197,"Pause"},
            {199,"Home"},{200,"Стрелка вверх"},{201,"Page Up"},{203,"Стрелка влево"},{205,"Стрелка вправо"},{207,"End"},
            {208,"Стрелка вниз"},{209,"Page Down"},{210,"Insert"},{211,"Delete"},{219,"Левый Win"},{220,"Правый Win"},
            {221,"Меню"},{256,"Левая кнопка мыши"},{257,"Правая кнопка мыши"},{258,"Средняя кнопка мыши"},
            {259,"Mouse 4"},{260,"Mouse 5"},{261,"Mouse 6"},{262,"Mouse 7"},{263,"Mouse 8"},
            {264,"Колесо мыши вверх"},{265,"Колесо мыши вниз"}
        };
        var digits = new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "−", "=" };
        for (int i = 0; i < digits.Length; i++) names[i + 2] = digits[i];
        var row = new[] { "Q", "W", "E", "R", "T", "Y", "U", "I", "O", "P", "[", "]" };
        for (int i = 0; i < row.Length; i++) names[i + 16] = row[i];
        var homeRow = new[] { "A", "S", "D", "F", "G", "H", "J", "K", "L", ";", "'", "`" };
        for (int i = 0; i < homeRow.Length; i++) names[i + 30] = homeRow[i];
        names[43] = "\\";
        var bottom = new[] { "Z", "X", "C", "V", "B", "N", "M", ",", ".", "/" };
        for (int i = 0; i < bottom.Length; i++) names[i + 44] = bottom[i];
        // F1 to F10 take codes 59 to 68, while F11 and F12 sit apart at 87 and 88 in the table
        // above.
        for (int i = 0; i < 10; i++) names[i + 59] = "F" + (i + 1);
        return names;
    }
    internal static readonly Dictionary<int, string> Labels = Create();
    /// <summary>
    /// Paired by index with VirtualNavigation, so 199 (labelled Home) pairs with 36; both arrays
    /// must keep the same length and order.
    /// </summary>
    static readonly int[] ScanNavigation = { 199,200,201,203,205,207,208,209,210,211,157,184,219,220,221,181,29,56,42,54,71,72,73,75,76,77,79,80,81,82,83,74,78,55 };
    static readonly int[] VirtualNavigation = { 36,38,33,37,39,35,40,34,45,46,163,165,91,92,93,111,162,164,160,161,103,104,105,100,101,102,97,98,99,96,110,109,107,106 };
    internal static int ToVirtual(int code) {
        // Mouse codes, -1 and anything above 255 have no virtual key and return -1.
        if (code < 1 || code > 255) return -1;
        int navigation = Array.IndexOf(ScanNavigation, code); if (navigation >= 0) return VirtualNavigation[navigation];
        // Pause, Print Screen and Num Lock are special-cased in both directions instead of going
        // through the layout mapping.
        if (code == 0xC5) return 0x13; if (code == 0xB7) return 0x2C; if (code == 69) return 0x90;
        // Codes of 128 and up are extended keys and get 0xE0 in the high byte; for example, 156
        // (Num Enter) becomes 0xE01C, the form map type 3 of MapVirtualKeyEx accepts.
        uint scan = code >= 128 ? (uint)((0xE000 | (code & 127))) : (uint)code;
        return (int)MapVirtualKeyEx(scan, 3, GetKeyboardLayout(0));
    }
    internal static int FromVirtual(int code) {
        int navigation = Array.IndexOf(VirtualNavigation, code); if (navigation >= 0) return ScanNavigation[navigation];
        if (code == 0x13) return 0xC5; if (code == 0x2C) return 0xB7; if (code == 0x90) return 69;
        // Map type 4 returns a scan code with 0xE0 in the high byte for extended keys, which
        // becomes bit 128 here, so a result of 0xE01C gives 156.
        uint value = MapVirtualKeyEx((uint)code, 4, GetKeyboardLayout(0)); int scan = (int)(value & 255) | ((value & 0xFF00) == 0xE000 ? 128 : 0);
        // -2 marks a virtual key with no scan code, kept apart from the -1 used for an unassigned
        // binding.
        return scan <= 0 ? -2 : scan;
    }
}

internal sealed class ControlBinding {
    /// <summary>
    /// format defaults to ini; keyboardOnly is not set by the constructor and stays false unless
    /// assigned later.
    /// </summary>
    public string id, title, help, file, key, mod, group; public string format = "ini"; public bool json, keyboardOnly;
    public ControlBinding(string id, string title, string help, string file, string key, string mod, string group, bool json = false) { this.id = id; this.title = title; this.help = help; this.file = file; this.key = key; this.mod = mod; this.group = group; this.json = json; }
}
