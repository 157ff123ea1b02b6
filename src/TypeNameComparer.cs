public static class TypeNameComparer {
	/// <summary>
	/// Compares only the part after the last dot; null sorts first, and a shorter name that is a
	/// prefix of the other sorts first.
	/// </summary>
	public static int CompareTypeNames(string x, string y) {
		if ( x == null && y == null ) {
			return 0;
		}
		if ( x == null ) {
			return -1;
		}
		if ( y == null ) {
			return 1;
		}
		int num = x.LastIndexOf('.');
		int num2 = y.LastIndexOf('.');
		if ( num == -1 ) {
			num = 0;
		}
		else {
			num++;
		}
		if ( num2 == -1 ) {
			num2 = 0;
		}
		else {
			num2++;
		}
		while ( num < x.Length && num2 < y.Length ) {
			// Each char goes through the cnc mapping before subtraction, so the sign and size come
			// from mapped values.
			int num3 = ih.cnb().cnc(x[num]) - ih.cnb().cnc(y[num2]);
			if ( num3 != 0 ) {
				return num3;
			}
			num++;
			num2++;
		}
		if ( num >= x.Length && num2 >= y.Length ) {
			return 0;
		}
		if ( num >= x.Length ) {
			return -1;
		}
		return 1;
	}
}
