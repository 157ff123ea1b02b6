using System;

/// <summary>
/// Two keys are equal when their Values are.
/// </summary>
public sealed class StringKey {
	public string Value;

	public override int GetHashCode() {
		return HashHelper.HashString(Value);
	}

	public override bool Equals(object obj) {
		return obj is StringKey && object.Equals(Value, ((StringKey) obj).Value);
	}
}
