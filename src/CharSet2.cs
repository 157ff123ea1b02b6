/*
 * Holds an ordered, read-only list of characters, built from an inclusive range, an array or a
 * list, and joined with Union or the | operator. Seven shared sets are built on first request with
 * double-checked locking, each with its own volatile field and lock object. The combined sets are
 * built from the simpler ones by calling their getters. Union keeps the larger set's order and
 * appends only characters not yet present.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;

public sealed class CharSet2
{
    private ReadOnlyCollection<char> chars;

    public CharSet2(char first, char last)
    {
        // Fills the inclusive range first..last; for 'A' and 'Z' the length is 'Z' - 'A' + 1 = 26.
        // If last is below first, the length is negative and the allocation throws.
        char[] buffer = new char[last - first + 1];
        char current = first;
        int index = 0;
        while (index < buffer.Length) {
            buffer[index] = current;
            index++;
            current++;
        }

        chars = System.Array.AsReadOnly<char>(buffer);
    }

    /// <summary>
    /// Array.AsReadOnly wraps the array rather than copying it, so later writes to characters show
    /// through; the List constructor wraps its list the same way.
    /// </summary>
    public CharSet2(char[] characters)
    {
        chars = System.Array.AsReadOnly<char>(characters);
    }

    public CharSet2(ReadOnlyCollection<char> characters)
    {
        chars = characters;
    }

    public CharSet2(List<char> characters)
    {
        chars = characters.AsReadOnly();
    }

    private static volatile CharSet2 upperLetters;
    private static volatile CharSet2 lowerLetters;
    private static volatile CharSet2 letters;
    private static volatile CharSet2 digits;
    private static volatile CharSet2 alphaNumeric;
    private static volatile CharSet2 upperAlphaNumeric;
    private static volatile CharSet2 lowerAlphaNumeric;

    private static object upperLettersLock = new object();

    private static object lowerLettersLock = new object();

    private static object lettersLock = new object();

    private static object digitsLock = new object();

    private static object alphaNumericLock = new object();

    private static object upperAlphaNumericLock = new object();

    private static object lowerAlphaNumericLock = new object();

    public static CharSet2 UpperLetters()
    {
        // The unlocked check skips the lock once the set exists, and the second check inside the
        // lock stops a thread that waited from building it again. volatile makes the stored
        // reference visible to other threads; every getter below follows this pattern.
        if (upperLetters == null) {
            lock(upperLettersLock) {
                if (upperLetters == null) {
                    upperLetters = new CharSet2('A', 'Z');
                }
            }
        }
        return upperLetters;
    }

    public static CharSet2 LowerLetters()
    {
        if (lowerLetters == null) {
            lock(lowerLettersLock) {
                if (lowerLetters == null) {
                    lowerLetters = new CharSet2('a', 'z');
                }
            }
        }
        return lowerLetters;
    }

    public static CharSet2 Letters()
    {
        if (letters == null) {
            lock(lettersLock) {
                if (letters == null) {
                    // Both sets hold 26 characters, so Union does not swap them and the order is
                    // A-Z, then a-z.
                    letters = UpperLetters() | LowerLetters();
                }
            }
        }
        return letters;
    }

    public static CharSet2 Digits()
    {
        if (digits == null) {
            lock(digitsLock) {
                if (digits == null) {
                    digits = new CharSet2('0', '9');
                }
            }
        }
        return digits;
    }

    public static CharSet2 AlphaNumeric()
    {
        if (alphaNumeric == null) {
            lock(alphaNumericLock) {
                if (alphaNumeric == null) {
                    // Letters (52) is larger than Digits (10), so Union swaps them and the result
                    // reads A-Z, a-z, 0-9.
                    alphaNumeric = Digits() | Letters();
                }
            }
        }
        return alphaNumeric;
    }

    public static CharSet2 UpperAlphaNumeric()
    {
        if (upperAlphaNumeric == null) {
            lock(upperAlphaNumericLock) {
                if (upperAlphaNumeric == null) {
                    upperAlphaNumeric = Digits() | UpperLetters();
                }
            }
        }
        return upperAlphaNumeric;
    }

    public static CharSet2 LowerAlphaNumeric()
    {
        if (lowerAlphaNumeric == null) {
            lock(lowerAlphaNumericLock) {
                if (lowerAlphaNumeric == null) {
                    lowerAlphaNumeric = Digits() | LowerLetters();
                }
            }
        }
        return lowerAlphaNumeric;
    }

    public ReadOnlyCollection<char> GetChars()
    {
        return chars;
    }

    public static CharSet2 Union(CharSet2 first, CharSet2 second)
    {
        CharSet2 swap;
        // Looping over the smaller set means fewer Contains scans; on equal counts, first keeps
        // its place.
        if (second.GetChars().Count > first.GetChars().Count) {
            swap = first;
            first = second;
            second = swap;
        }

        // Duplicates already inside the larger set are copied as they are. A character repeated in
        // the smaller set is added once, because its first copy is then found by Contains.
        List<char> result = new List<char>(first.GetChars());
        foreach (char character in second.GetChars()) {
            if (!result.Contains(character)) {
                result.Add(character);
            }
        }

        return new CharSet2(result);
    }

    public static CharSet2 operator |(CharSet2 first, CharSet2 second)
    {
        return Union(first, second);
    }
}
