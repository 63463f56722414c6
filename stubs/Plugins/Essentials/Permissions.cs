/*
 * Stands in for the runtime permissions of Xamarin.Essentials (Permissions, PermissionStatus); the
 * served 1.8.1 reference build throws off a phone. 002's FormPageAdapter.ScanBarcode checks and
 * requests the camera permission. The user of this phone grants every permission.
 */
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Checking and requesting runtime permissions.
    /// </summary>
    public static class Permissions
    {
        /// <summary>
        /// The state of a permission; here always granted.
        /// </summary>
        /// <typeparam name="TPermission">The permission, e.g. <see cref="Camera"/>.</typeparam>
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>()
            where TPermission : BasePermission, new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }

        /// <summary>
        /// Asks the user for a permission; here always granted.
        /// </summary>
        /// <typeparam name="TPermission">The permission, e.g. <see cref="Camera"/>.</typeparam>
        public static Task<PermissionStatus> RequestAsync<TPermission>()
            where TPermission : BasePermission, new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }

        /// <summary>
        /// Base of the permission types.
        /// </summary>
        public abstract class BasePermission
        {
        }

        /// <summary>
        /// Use of the camera.
        /// </summary>
        public class Camera : BasePermission
        {
        }
    }

    /// <summary>
    /// The state of a permission.
    /// </summary>
    public enum PermissionStatus
    {
        /// <summary>Not known.</summary>
        Unknown = 0,

        /// <summary>The user refused it.</summary>
        Denied = 1,

        /// <summary>The feature is switched off.</summary>
        Disabled = 2,

        /// <summary>The user granted it.</summary>
        Granted = 3,

        /// <summary>Granted in part.</summary>
        Restricted = 4
    }
}
