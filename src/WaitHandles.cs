using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Polling waits over IReadyable checkers, sleeping 2 ms between passes.
/// </summary>
public static class WaitHandles {
	/// <summary>
	/// Returns the lowest index that is ready in a pass; with an empty array it never returns.
	/// </summary>
	public static int WaitAny(IReadyable[] aReadyCheckerArraySource) {
		int num = -1;
		while  ( true ) {
			for ( int i = 0; i < aReadyCheckerArraySource.Length && num == -1; i++ ) {
				if ( aReadyCheckerArraySource[i].IsSet() ) {
					num = i;
				}
			}
			if ( num == -1 ) {
				Thread.Sleep(2);
			}
			else {
				break;
			}
		}
		return num;
	}

	/// <summary>
	/// Remembers each checker once it has been seen ready, so a checker that later turns unready
	/// still counts.
	/// </summary>
	public static void WaitAll(IReadyable[] aReadyCheckerArraySource) {
		bool[] array = new bool[aReadyCheckerArraySource.Length];
		bool flag;
		do {
			flag = true;
			for ( int i = 0; i < aReadyCheckerArraySource.Length; i++ ) {
				ref bool reference = ref array[i];
				reference = (reference | aReadyCheckerArraySource[i].IsSet());
				flag &= array[i];
			}
			if ( !flag ) {
				Thread.Sleep(2);
			}
		}
		while  ( !flag );
	}
}
