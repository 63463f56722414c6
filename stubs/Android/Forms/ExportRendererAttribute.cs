/*
 * Stands in for Xamarin.Forms.ExportRendererAttribute, which the Android platform assembly of
 * Xamarin.Forms defines: the Android head registers its renderers with it at assembly level.
 * Forms.Init reads these registrations into Xamarin.Forms' Registrar, as the platform does.
 */
using System;

namespace Xamarin.Forms
{
    /// <summary>
    /// Names the renderer of a Xamarin.Forms element type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        /// <summary>
        /// Registers <paramref name="renderer"/> for <paramref name="handler"/>.
        /// </summary>
        /// <param name="handler">The element type.</param>
        /// <param name="renderer">The renderer type.</param>
        public ExportRendererAttribute(Type handler, Type renderer) : base(handler, renderer)
        {
        }
    }
}
