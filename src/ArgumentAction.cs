/// <summary>
/// A method that takes three arguments and returns nothing.
/// </summary>
public delegate void ArgumentAction<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3);
