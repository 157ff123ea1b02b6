using System.Windows.Forms;

/// <summary>
/// A key binding compared and hashed by key alone, so the enabled flag does not affect equality.
/// </summary>
public sealed class KeyShortcut : Binding
{
    private Keys key;
    private bool enabled;

    public KeyShortcut(Keys key, bool enabled)
    {
        this.key = key;
        this.enabled = enabled;
    }

    public Keys GetKey()
    {
        return this.key;
    }

    public void SetKey(Keys value)
    {
        this.key = value;
    }

    public bool IsEnabled()
    {
        return this.enabled;
    }

    public void SetEnabled(bool value)
    {
        this.enabled = value;
    }

    public override string ToString()
    {
        return KeyNameFormatter.KeyName(this.key);
    }

    public bool IsValid()
    {
        return true;
    }

    public override bool Equals(object obj)
    {
        return this.EqualsKey(obj as KeyShortcut);
    }

    public bool EqualsKey(KeyShortcut other)
    {
        if (other == null)
        {
            return false;
        }
        return this.key == other.key;
    }

    public override int GetHashCode()
    {
        return this.key.GetHashCode();
    }
}
