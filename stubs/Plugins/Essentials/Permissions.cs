/*
 * Stands in for the runtime permissions of Xamarin.Essentials (Permissions, PermissionStatus); the
 * served 1.8.1 reference build throws off a phone. The phone UI's FormPageAdapter.ScanBarcode
 * checks and requests the camera permission. A permission is denied until it is requested; the user
 * of this phone grants every permission asked for, and the phone shows "permission NAME granted".
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Stubs;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Checking and requesting runtime permissions.
    /// </summary>
    public static class Permissions
    {
        static readonly HashSet<Type> granted = new HashSet<Type>();

        /// <summary>
        /// The state of a permission: granted once requested, else denied.
        /// </summary>
        /// <typeparam name="TPermission">The permission, e.g. <see cref="Camera"/>.</typeparam>
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>()
            where TPermission : BasePermission, new()
        {
            lock (granted)
            {
                return Task.FromResult(granted.Contains(typeof(TPermission)) ? PermissionStatus.Granted : PermissionStatus.Denied);
            }
        }

        /// <summary>
        /// Asks the user for a permission, who grants it.
        /// </summary>
        /// <typeparam name="TPermission">The permission, e.g. <see cref="Camera"/>.</typeparam>
        public static Task<PermissionStatus> RequestAsync<TPermission>()
            where TPermission : BasePermission, new()
        {
            lock (granted)
            {
                granted.Add(typeof(TPermission));
            }
            Phone.Show("permission " + typeof(TPermission).Name + " granted");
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
