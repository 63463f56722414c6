/*
 * Stands in for the exceptions of Xamarin.Essentials that the phone UI's
 * GetCurrentLocationDataContext catches: a feature the phone lacks, a feature switched off, a
 * permission refused.
 */
using System;

namespace Xamarin.Essentials
{
    /// <summary>
    /// The phone does not have the feature.
    /// </summary>
    public class FeatureNotSupportedException : NotSupportedException
    {
        /// <summary>Creates the exception.</summary>
        /// <param name="message">What is missing.</param>
        public FeatureNotSupportedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The feature is switched off on the phone.
    /// </summary>
    public class FeatureNotEnabledException : InvalidOperationException
    {
        /// <summary>Creates the exception.</summary>
        /// <param name="message">What is switched off.</param>
        public FeatureNotEnabledException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The user did not grant a permission the feature needs.
    /// </summary>
    public class PermissionException : UnauthorizedAccessException
    {
        /// <summary>Creates the exception.</summary>
        /// <param name="message">Which permission is missing.</param>
        public PermissionException(string message)
            : base(message)
        {
        }
    }
}
