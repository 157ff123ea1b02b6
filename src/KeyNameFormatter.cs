/*
 * Turns a Windows Forms Keys value into a short readable label for display, such as ", Enter" for
 * the Return key. Named keys, digits, letters, function keys, numeric-pad keys and the Shift,
 * Control and Alt modifier flags each get a fixed label from one switch. Anything not listed falls
 * back to the enum's own name. Matching is on the whole value, so a key code that also carries
 * modifier bits matches none of the specific cases.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Drawing.Imaging;

public static class KeyNameFormatter
{
    /// <summary>
    /// Every case returns text with a leading ", " so callers can append keys one after
    /// another.
    /// </summary>
    public static String KeyName(Keys key)
    {
        // The switch compares the complete Keys value, so a case fires only when the value is
        // exactly that one member, with no modifier flags added.
        switch (key)
        {
            // Keys.Back is the Backspace key, and the label uses the key-cap wording rather than
            // the enum member name.
            case Keys.Back:
                {
                    return ", Backspace";
                }
            case Keys.Tab:
                {
                    return ", Tab";
                }
            // Keys.Enter has the same numeric value as Keys.Return, so a value written as
            // Keys.Enter lands in this case too.
            case Keys.Return:
                {
                    return ", Enter";
                }
            // ShiftKey and ControlKey are the codes of the keys themselves. The Shift and Control
            // modifier flags near the end get these same labels, so the text alone cannot tell a
            // key code from a modifier flag.
            case Keys.ShiftKey:
                {
                    return ", Shift";
                }
            case Keys.ControlKey:
                {
                    return ", Ctrl";
                }
            case Keys.Pause:
                {
                    return ", Pause";
                }
            // Keys.Capital has the same value as Keys.CapsLock, so either name reaches this label.
            case Keys.CapsLock:
                {
                    return ", CapsLock";
                }
            case Keys.Escape:
                {
                    return ", Esc";
                }
            case Keys.Space:
                {
                    return ", Space";
                }
            // Prior and Next have the same values as PageUp and PageDown, and the labels use the
            // key-cap wording with a space.
            case Keys.Prior:
                {
                    return ", Page Up";
                }
            case Keys.Next:
                {
                    return ", Page Down";
                }
            case Keys.End:
                {
                    return ", End";
                }
            case Keys.Home:
                {
                    return ", Home";
                }
            // Each of the four arrow keys gets a direction word followed by "Arrow".
            case Keys.Left:
                {
                    return ", Left Arrow";
                }
            case Keys.Up:
                {
                    return ", Up Arrow";
                }
            case Keys.Right:
                {
                    return ", Right Arrow";
                }
            case Keys.Down:
                {
                    return ", Down Arrow";
                }
            // Snapshot has the same value as Keys.PrintScreen, labelled here as it is printed on
            // keyboards.
            case Keys.Snapshot:
                {
                    return ", Print Screen";
                }
            case Keys.Insert:
                {
                    return ", Insert";
                }
            case Keys.Delete:
                {
                    return ", Del";
                }
            // The top-row digit keys D0 to D9 are labelled with the bare digit, dropping the
            // leading D of the enum name.
            case Keys.D0:
                {
                    return ", 0";
                }
            case Keys.D1:
                {
                    return ", 1";
                }
            case Keys.D2:
                {
                    return ", 2";
                }
            case Keys.D3:
                {
                    return ", 3";
                }
            case Keys.D4:
                {
                    return ", 4";
                }
            case Keys.D5:
                {
                    return ", 5";
                }
            case Keys.D6:
                {
                    return ", 6";
                }
            case Keys.D7:
                {
                    return ", 7";
                }
            case Keys.D8:
                {
                    return ", 8";
                }
            case Keys.D9:
                {
                    return ", 9";
                }
            // Letter keys return a single capital letter. Only the key code is given, so the text
            // cannot show whether Shift or Caps Lock was active.
            case Keys.A:
                {
                    return ", A";
                }
            case Keys.B:
                {
                    return ", B";
                }
            case Keys.C:
                {
                    return ", C";
                }
            case Keys.D:
                {
                    return ", D";
                }
            case Keys.E:
                {
                    return ", E";
                }
            case Keys.F:
                {
                    return ", F";
                }
            case Keys.G:
                {
                    return ", G";
                }
            case Keys.H:
                {
                    return ", H";
                }
            case Keys.I:
                {
                    return ", I";
                }
            case Keys.J:
                {
                    return ", J";
                }
            case Keys.K:
                {
                    return ", K";
                }
            case Keys.L:
                {
                    return ", L";
                }
            case Keys.M:
                {
                    return ", M";
                }
            case Keys.N:
                {
                    return ", N";
                }
            case Keys.O:
                {
                    return ", O";
                }
            case Keys.P:
                {
                    return ", P";
                }
            case Keys.Q:
                {
                    return ", Q";
                }
            case Keys.R:
                {
                    return ", R";
                }
            case Keys.S:
                {
                    return ", S";
                }
            case Keys.T:
                {
                    return ", T";
                }
            case Keys.U:
                {
                    return ", U";
                }
            case Keys.V:
                {
                    return ", V";
                }
            case Keys.W:
                {
                    return ", W";
                }
            case Keys.X:
                {
                    return ", X";
                }
            case Keys.Y:
                {
                    return ", Y";
                }
            case Keys.Z:
                {
                    return ", Z";
                }
            // The Windows keys return a two-line label. The text holds an embedded newline and a
            // second comma, so a caller appending labels gets a line break inside this one entry.
            case Keys.LWin:
                {
                    return ", Left Windows,\nLeft Apple Command";
                }
            case Keys.RWin:
                {
                    return ", Right Windows,\nRight Apple Command";
                }
            case Keys.Sleep:
                {
                    return ", Computer Sleep";
                }
            // Numeric-pad digits get the same text as the top-row digits, for example NumPad0 and
            // D0 both give ", 0". The label does not show which part of the keyboard the digit
            // came from.
            case Keys.NumPad0:
                {
                    return ", 0";
                }
            case Keys.NumPad1:
                {
                    return ", 1";
                }
            case Keys.NumPad2:
                {
                    return ", 2";
                }
            case Keys.NumPad3:
                {
                    return ", 3";
                }
            case Keys.NumPad4:
                {
                    return ", 4";
                }
            case Keys.NumPad5:
                {
                    return ", 5";
                }
            case Keys.NumPad6:
                {
                    return ", 6";
                }
            case Keys.NumPad7:
                {
                    return ", 7";
                }
            case Keys.NumPad8:
                {
                    return ", 8";
                }
            case Keys.NumPad9:
                {
                    return ", 9";
                }
            // Unlike the numeric-pad digits, the numeric-pad operators carry a "Numpad" prefix, so
            // ", Numpad *" differs from any main-keyboard label.
            case Keys.Multiply:
                {
                    return ", Numpad *";
                }
            case Keys.Add:
                {
                    return ", Numpad +";
                }
            case Keys.Subtract:
                {
                    return ", Numpad -";
                }
            case Keys.Decimal:
                {
                    return ", Numpad .";
                }
            case Keys.Divide:
                {
                    return ", Numpad /";
                }
            // F1 through F24 return the enum member name, which already matches the key-cap text.
            case Keys.F1:
                {
                    return ", F1";
                }
            case Keys.F2:
                {
                    return ", F2";
                }
            case Keys.F3:
                {
                    return ", F3";
                }
            case Keys.F4:
                {
                    return ", F4";
                }
            case Keys.F5:
                {
                    return ", F5";
                }
            case Keys.F6:
                {
                    return ", F6";
                }
            case Keys.F7:
                {
                    return ", F7";
                }
            case Keys.F8:
                {
                    return ", F8";
                }
            case Keys.F9:
                {
                    return ", F9";
                }
            case Keys.F10:
                {
                    return ", F10";
                }
            case Keys.F11:
                {
                    return ", F11";
                }
            case Keys.F12:
                {
                    return ", F12";
                }
            case Keys.F13:
                {
                    return ", F13";
                }
            case Keys.F14:
                {
                    return ", F14";
                }
            case Keys.F15:
                {
                    return ", F15";
                }
            case Keys.F16:
                {
                    return ", F16";
                }
            case Keys.F17:
                {
                    return ", F17";
                }
            case Keys.F18:
                {
                    return ", F18";
                }
            case Keys.F19:
                {
                    return ", F19";
                }
            case Keys.F20:
                {
                    return ", F20";
                }
            case Keys.F21:
                {
                    return ", F21";
                }
            case Keys.F22:
                {
                    return ", F22";
                }
            case Keys.F23:
                {
                    return ", F23";
                }
            case Keys.F24:
                {
                    return ", F24";
                }
            // From here on most labels repeat the enum member name exactly as written, rather than
            // a reworded form like the earlier cases.
            case Keys.NumLock:
                {
                    return ", NumLock";
                }
            case Keys.Scroll:
                {
                    return ", Scroll";
                }
            case Keys.LShiftKey:
                {
                    return ", LShiftKey";
                }
            case Keys.RShiftKey:
                {
                    return ", RShiftKey";
                }
            case Keys.LControlKey:
                {
                    return ", LControlKey";
                }
            case Keys.RControlKey:
                {
                    return ", RControlKey";
                }
            // LMenu and RMenu are the left and right Alt keys, and their labels keep the Menu
            // naming of the enum.
            case Keys.LMenu:
                {
                    return ", LMenu";
                }
            case Keys.RMenu:
                {
                    return ", RMenu";
                }
            // The browser, volume, media and launch keys are labelled with their enum member names
            // unchanged.
            case Keys.BrowserBack:
                {
                    return ", BrowserBack";
                }
            case Keys.BrowserForward:
                {
                    return ", BrowserForward";
                }
            case Keys.BrowserRefresh:
                {
                    return ", BrowserRefresh";
                }
            case Keys.BrowserStop:
                {
                    return ", BrowserStop";
                }
            case Keys.BrowserSearch:
                {
                    return ", BrowserSearch";
                }
            case Keys.BrowserFavorites:
                {
                    return ", BrowserFavorites";
                }
            case Keys.BrowserHome:
                {
                    return ", BrowserHome";
                }
            case Keys.VolumeMute:
                {
                    return ", VolumeMute";
                }
            case Keys.VolumeDown:
                {
                    return ", VolumeDown";
                }
            case Keys.VolumeUp:
                {
                    return ", VolumeUp";
                }
            case Keys.MediaNextTrack:
                {
                    return ", MediaNextTrack";
                }
            case Keys.MediaPreviousTrack:
                {
                    return ", MediaPreviousTrack";
                }
            case Keys.MediaStop:
                {
                    return ", MediaStop";
                }
            case Keys.MediaPlayPause:
                {
                    return ", MediaPlayPause";
                }
            case Keys.LaunchMail:
                {
                    return ", LaunchMail";
                }
            case Keys.SelectMedia:
                {
                    return ", SelectMedia";
                }
            case Keys.LaunchApplication1:
                {
                    return ", LaunchApplication1";
                }
            case Keys.LaunchApplication2:
                {
                    return ", LaunchApplication2";
                }
            // Several Oem punctuation keys share numeric values with Oem1 to Oem7 and Oem102.
            // Naming each case here keeps the label fixed, instead of leaving the choice between
            // alias names to ToString.
            case Keys.OemSemicolon:
                {
                    return ", OemSemicolon";
                }
            case Keys.Oemplus:
                {
                    return ", Oemplus";
                }
            case Keys.Oemcomma:
                {
                    return ", Oemcomma";
                }
            case Keys.OemMinus:
                {
                    return ", OemMinus";
                }
            case Keys.OemPeriod:
                {
                    return ", OemPeriod";
                }
            case Keys.OemQuestion:
                {
                    return ", OemQuestion";
                }
            case Keys.Oemtilde:
                {
                    return ", Oemtilde";
                }
            case Keys.OemOpenBrackets:
                {
                    return ", OemOpenBrackets";
                }
            case Keys.OemPipe:
                {
                    return ", OemPipe";
                }
            case Keys.OemCloseBrackets:
                {
                    return ", OemCloseBrackets";
                }
            case Keys.OemQuotes:
                {
                    return ", OemQuotes";
                }
            case Keys.OemBackslash:
                {
                    return ", OemBackslash";
                }
            case Keys.ProcessKey:
                {
                    return ", ProcessKey";
                }
            // Shift, Control and Alt are modifier bit flags, not key codes. They match only when
            // the value holds that flag alone, with no key code.
            case Keys.Shift:
                {
                    return ", Shift";
                }
            // Control combined with any other bits, such as Keys.Control | Keys.A, misses this
            // case. ToString then gives "A, Control", and the default branch returns ", A,
            // Control".
            case Keys.Control:
                {
                    return ", Ctrl";
                }
            // This is the Alt modifier flag. The Alt key's own code, Keys.Menu, has no case and
            // falls to the default branch, giving ", Menu".
            case Keys.Alt:
                {
                    return ", Alt";
                }
            default:
                {
                    // Names keys not listed above, and combined flag values, through the enum's
                    // ToString output, with the same ", " prefix.
                    return ", " + key.ToString();
                }
        }
    }
}
