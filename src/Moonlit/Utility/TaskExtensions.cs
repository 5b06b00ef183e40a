/*
 * Extension methods that wrap ConfigureAwait(false), so awaits inside the library continue on a
 * pool thread rather than the caller's context.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Moonlit.Utility
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Awaits without returning to the caller's synchronization context.
        /// </summary>
        public static ConfiguredTaskAwaitable AnyContext(this Task task)
        {
            return task.ConfigureAwait(false);
        }

        /// <summary>
        /// This overload keeps the task's result type, so an awaited call still yields its value.
        /// </summary>
        public static ConfiguredTaskAwaitable<T> AnyContext<T>(this Task<T> task)
        {
            return task.ConfigureAwait(false);
        }
    }
}
