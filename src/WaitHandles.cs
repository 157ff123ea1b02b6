/*
 * Waits on IReadyable checkers by polling IsSet, with 2 ms sleeps between passes. WaitAny returns
 * the lowest index found set in a pass.
 */
using System.Threading;
using System.Windows.Forms;

public static class WaitHandles {
	public static int WaitAny(IReadyable[] checkers) {
		int readyIndex = -1;
		while  ( true ) {
			for ( int i = 0; i < checkers.Length && readyIndex == -1; i++ ) {
				if ( checkers[i].IsSet() ) {
					readyIndex = i;
				}
			}
			if ( readyIndex == -1 ) {
				Thread.Sleep(2);
			}
			else {
				break;
			}
		}
		return readyIndex;
	}

	public static void WaitAll(IReadyable[] checkers) {
		bool[] seenReady = new bool[checkers.Length];
		bool allReady;
		do {
			allReady = true;
			for ( int i = 0; i < checkers.Length; i++ ) {
				ref bool seen = ref seenReady[i];
				// Readiness latches, so a checker seen set once still counts if it later reads
				// unset.
				seen = (seen | checkers[i].IsSet());
				allReady &= seenReady[i];
			}
			if ( !allReady ) {
				Thread.Sleep(2);
			}
		}
		while  ( !allReady );
	}
}
