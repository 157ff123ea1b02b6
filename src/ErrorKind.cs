/// <summary>
/// The error code an EnumValueException carries. No value is named anywhere in this code.
/// </summary>
public enum ErrorKind
{
}
