/*
 * Declares standalone Action and Func delegate types taking zero, two or one arguments.
 */
namespace CyvoRo.Utils.FromDotNet35
{
	public delegate void Action();

	public delegate void Action<T1, T2>(T1 arg1, T2 arg2);

	public delegate TResult Func<T, TResult>(T arg);
}
