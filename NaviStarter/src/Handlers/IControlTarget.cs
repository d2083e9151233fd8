/*
 * Declares the callbacks a host form exposes so other code can close it, pause its watchdog, or
 * report that it is still alive.
 */
namespace DrateMex.Handlers
{
    public interface IControlTarget
    {
        /// <summary>
        /// Close main app's form.
        /// </summary>
        void CloseForm();
        /// <summary>
        /// Temporary disable watchdog of main app's form.
        /// </summary>
        void DisableWatchdog();
        /// <summary>
        /// Notify main app form's WD that the form is still alive.
        /// </summary>
        void NotifyAlive();
    }
}
