/*
 * Finds a non-public instance method by name on the target's runtime type and invokes it. Typed
 * wrappers cast the returned object to Task or Task<T> so tests can await it.
 */
using System.Reflection;
using System.Threading.Tasks;

namespace SalesInsightUtilityExe.Tests
{
    /// <summary>
    /// Calls the view model's private methods, as the program's own code does.
    /// </summary>
    internal static class PrivateMethods
    {
        public static object Call(object target, string name, params object[] args)
        {
            // An exception thrown synchronously inside the method arrives wrapped in
            // TargetInvocationException; a faulted Task throws only when awaited.
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        public static Task CallAsync(object target, string name, params object[] args)
        {
            return (Task)Call(target, name, args);
        }

        public static Task<T> CallAsync<T>(object target, string name, params object[] args)
        {
            return (Task<T>)Call(target, name, args);
        }
    }
}
