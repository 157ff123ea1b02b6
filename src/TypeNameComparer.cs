/// <summary>
/// Orders type names by the part after the last dot, comparing chars by their CharOrder value. A
/// null sorts first, and a name that is a prefix of the other sorts earlier.
/// </summary>
public static class TypeNameComparer {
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
		// For example, "A.Bc" against "X.B" compares "Bc" with "B" and returns 1.
		int xIndex = x.LastIndexOf('.');
		int yIndex = y.LastIndexOf('.');
		if ( xIndex == -1 ) {
			xIndex = 0;
		}
		else {
			xIndex++;
		}
		if ( yIndex == -1 ) {
			yIndex = 0;
		}
		else {
			yIndex++;
		}
		while ( xIndex < x.Length && yIndex < y.Length ) {
			// Each char goes through CharOrder before subtraction, so the sign and size come
			// from mapped values.
			int difference = CharOrder.GetInstance().GetOrder(x[xIndex]) - CharOrder.GetInstance().GetOrder(y[yIndex]);
			if ( difference != 0 ) {
				return difference;
			}
			xIndex++;
			yIndex++;
		}
		if ( xIndex >= x.Length && yIndex >= y.Length ) {
			return 0;
		}
		if ( xIndex >= x.Length ) {
			return -1;
		}
		return 1;
	}
}
