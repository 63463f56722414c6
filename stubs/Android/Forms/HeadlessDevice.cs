/*
 * Part of the stand-in for Xamarin.Forms.Platform.Android: what Forms.Init gives Xamarin.Forms
 * besides the platform services. The device information (a 360x640 phone at scale 2, portrait);
 * the system styles Device.Styles names, which Application's constructor asks the platform for; the
 * store of Application.Properties (a file in the user store); and the expression search
 * RelativeLayout uses to find the views a constraint expression names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// A 360x640 phone (720x1280 pixels), scale 2, portrait.
    /// </summary>
    internal sealed class HeadlessDeviceInfo : DeviceInfo
    {
        public HeadlessDeviceInfo()
        {
            CurrentOrientation = DeviceOrientation.Portrait;
        }

        public override Size PixelScreenSize => new Size(720, 1280);

        public override Size ScaledScreenSize => new Size(360, 640);

        public override double ScalingFactor => 2;
    }

    /// <summary>
    /// The system styles (Device.Styles): plain label styles by font size.
    /// </summary>
    internal sealed class HeadlessSystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary
            {
                [Device.Styles.TitleStyleKey] = LabelStyle(24),
                [Device.Styles.SubtitleStyleKey] = LabelStyle(16),
                [Device.Styles.BodyStyleKey] = LabelStyle(16),
                [Device.Styles.CaptionStyleKey] = LabelStyle(12),
                [Device.Styles.ListItemTextStyleKey] = LabelStyle(16),
                [Device.Styles.ListItemDetailTextStyleKey] = LabelStyle(14),
            };
        }

        static Style LabelStyle(double fontSize)
        {
            var style = new Style(typeof(Label));
            style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = fontSize });
            return style;
        }
    }

    /// <summary>
    /// Keeps Application.Properties in "PropertyStore.forms" in the user store.
    /// </summary>
    internal sealed class HeadlessDeserializer : IDeserializer
    {
        const string FileName = "PropertyStore.forms";

        public async Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            var store = new HeadlessIsolatedStorage();
            if (!await store.GetFileExistsAsync(FileName).ConfigureAwait(false))
            {
                return null;
            }

            try
            {
                using (var stream = await store.OpenFileAsync(FileName, FileMode.Open, FileAccess.Read).ConfigureAwait(false))
                {
                    return (IDictionary<string, object>)new DataContractSerializer(typeof(Dictionary<string, object>)).ReadObject(stream);
                }
            }
            catch (Exception e) when (e is IOException || e is SerializationException)
            {
                return null;
            }
        }

        public async Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            var store = new HeadlessIsolatedStorage();
            using (var stream = await store.OpenFileAsync(FileName, FileMode.Create, FileAccess.Write).ConfigureAwait(false))
            {
                new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(stream, new Dictionary<string, object>(properties));
            }
        }
    }

    /// <summary>
    /// Finds the objects of a type that an expression reads (constants and captured variables).
    /// </summary>
    internal sealed class HeadlessExpressionSearch : ExpressionVisitor, IExpressionSearch
    {
        readonly List<object> found = new List<object>();
        Type wanted;

        public List<T> FindObjects<T>(Expression expression) where T : class
        {
            lock (found)
            {
                found.Clear();
                wanted = typeof(T);
                Visit(expression);
                var result = new List<T>();
                foreach (var item in found)
                {
                    result.Add((T)item);
                }
                return result;
            }
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            if (node.Expression is ConstantExpression constant && constant.Value != null)
            {
                object value = null;
                if (node.Member is FieldInfo field)
                {
                    value = field.GetValue(constant.Value);
                }
                else if (node.Member is PropertyInfo property)
                {
                    value = property.GetValue(constant.Value);
                }
                Add(value);
            }
            return base.VisitMember(node);
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            Add(node.Value);
            return base.VisitConstant(node);
        }

        void Add(object value)
        {
            if (value != null && wanted.IsInstanceOfType(value) && !found.Contains(value))
            {
                found.Add(value);
            }
        }
    }
}
