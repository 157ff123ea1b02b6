public delegate TResult KeyComparer<T1, T2, TResult>(T1 first, T2 second);
