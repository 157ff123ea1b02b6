using System;

/// <summary>
/// Equals compares Value against the other object itself, not against its Value.
/// </summary>
public sealed class StringKey {
	public string Value;

	public override int GetHashCode() {
		return HashHelper.bcr(Value);
	}

	public override bool Equals(object obj) {
		return object.Equals(Value, obj);
	}
}
