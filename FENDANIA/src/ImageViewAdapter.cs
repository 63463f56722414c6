/*
 * Builds the form control for an image field. The control is a bindable image that opens a
 * zoomable full-size page when tapped. For two specific action values it also adds a caption and a
 * row of image buttons, each bound to a command on the image data context. CreateBindingContext
 * stores that context in a field, and ShowImage later reads it on a tap. On Android the share
 * button is overlaid on the image; on other platforms it is appended to the button row.
 */
using FENDANIA.DataContext.FormViewDataContexts;
using FENDANIA.DataModel;
using CorePCL;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Button = Xamarin.Forms.Button;

namespace FENDANIA
{
    public class ImageViewAdapter : ViewAdapter<FENDANIA.DataModel.Image, View>
    {
        /// <summary>
        /// Set only by CreateBindingContext and dereferenced by ShowImage without a null check, so
        /// it must be assigned before the image can be tapped.
        /// </summary>
        private ImageDataContext imageDataContext;

        public ImageViewAdapter(FormPageAdapter formPage, DataModel.Image dataItem) : base(formPage, dataItem)
        {
        }

        protected override IViewDataContext CreateBindingContext()
        {
            // Kept in the field, not just returned, so that ShowImage can reach ImageData outside
            // the binding system.
            imageDataContext = new ImageDataContext(PageAdapter, DataItem);
            return imageDataContext;
        }

        private Xamarin.Forms.Image CreateImage()
        {
            // Source is bound to ImageSource on the binding context rather than set directly, so
            // the picture updates whenever the context changes it.
            var image = FormFactory.CreateImage(new Dictionary<BindableProperty, BindingBase>
                {
                    { Xamarin.Forms.Image.SourceProperty, new Binding("ImageSource") },
                });
            image.HeightRequest = 200;
            image.StyleId = "FormImageStyleId";

            // Every image this method creates, bare or inside the composite layout, opens the zoom
            // page on tap.
            image.GestureRecognizers.Add(new TapGestureRecognizer(async v => await ShowImage()));
            return image;
        }

        protected override View CreateView()
        {
            // Only these two exact action strings get the caption and toolbar; any other action,
            // including null, falls through to the bare image at the end.
            if (DataItem.Action == "QIMobile.Image" || DataItem.Action == "QIMobile.Image.Thumbnail")
            {
                View thumbnailPhotosToolbar = null;
                // Share button whose visibility is derived from ImageSource through
                // NullToBoolConverter. Where it goes depends on the platform, decided further
                // down.
                var originalPhotosToolbar = FormFactory.CreateImageButton("Images/share.png", null,
                    new Dictionary<BindableProperty, BindingBase>
                    {
                        { Button.CommandProperty, new Binding("ShareImageCommand") },
                       { VisualElement.IsVisibleProperty,  new Binding("ImageSource", BindingMode.Default, new NullToBoolConverter(true))},
                    },
                    null);

                // Spacing argument is 0 on Android and 10 elsewhere. The delete and edit buttons
                // use NullToBoolConverter(true) on Text, while the four pick buttons use
                // NullToBoolConverter(false), so one Text value drives both groups with opposite
                // converter settings. The camera buttons are enabled by CameraAvailable instead of
                // Enabled. The share button is passed as the last child only off Android.
                thumbnailPhotosToolbar = FormFactory.WrapToStackLayout(StackOrientation.Horizontal, Device.RuntimePlatform == Device.Android ? 0 : 10, null,
                    FormFactory.CreateImageButton("Images/delete.png", null,
                    new Dictionary<BindableProperty, BindingBase>
                    {
                        { Button.CommandProperty, new Binding("DeleteImageCommand") },
                        { VisualElement.IsVisibleProperty,  new Binding("Text", BindingMode.OneWay, new NullToBoolConverter(true))},
                        { VisualElement.IsEnabledProperty,  new Binding("Enabled")},
                    },null),

                    FormFactory.CreateImageButton("Images/edit.png", null,
                    new Dictionary<BindableProperty, BindingBase>
                    {
                        { Button.CommandProperty, new Binding("EditImageCommand") },
                        { VisualElement.IsVisibleProperty,  new Binding("Text", BindingMode.OneWay, new NullToBoolConverter(true))},
                        { VisualElement.IsEnabledProperty,  new Binding("Enabled")},
                    },null),

                    FormFactory.CreateImageButton("Images/gallery.png", null,
                    new Dictionary<BindableProperty, BindingBase>
                    {
                        { Button.CommandProperty, new Binding("PickOriginalImageFromGalleryCommand") },
                        { VisualElement.IsVisibleProperty,  new Binding("Text", BindingMode.OneWay, new NullToBoolConverter(false))},
                        { VisualElement.IsEnabledProperty,  new Binding("Enabled")},
                    },null),

                    FormFactory.CreateImageButton("Images/camera.png", null,
                    new Dictionary<BindableProperty, BindingBase>
                    {
                        { Button.CommandProperty, new Binding("PickOriginalImageFromCameraCommand") },
                        { VisualElement.IsVisibleProperty,  new Binding("Text", BindingMode.OneWay, new NullToBoolConverter(false))},
                        { VisualElement.IsEnabledProperty,  new Binding("CameraAvailable")},
                    },null),

                     FormFactory.CreateImageButton("Images/gallery_more.png", null,
                    new Dictionary<BindableProperty, BindingBase>
                    {
                        { Button.CommandProperty, new Binding("PickImageFromGalleryCommand") },
                        { VisualElement.IsVisibleProperty,  new Binding("Text", BindingMode.OneWay, new NullToBoolConverter(false))},
                        { VisualElement.IsEnabledProperty,  new Binding("Enabled")},
                    },null),

                    FormFactory.CreateImageButton("Images/camera_more.png", null,
                    new Dictionary<BindableProperty, BindingBase>
                    {
                        { Button.CommandProperty, new Binding("PickImageFromCameraCommand") },
                        { VisualElement.IsVisibleProperty,  new Binding("Text", BindingMode.OneWay, new NullToBoolConverter(false))},
                        { VisualElement.IsEnabledProperty,  new Binding("CameraAvailable")},
                    },null),
                    Device.RuntimePlatform == Device.Android ? null : originalPhotosToolbar);

                ((StackLayout)thumbnailPhotosToolbar).Spacing = Device.RuntimePlatform == Device.Android ? 0 : 16;
                thumbnailPhotosToolbar.HorizontalOptions = LayoutOptions.Center;

                // Caption text depends on the action: the thumbnail caption for
                // "QIMobile.Image.Thumbnail", the original-photo caption for "QIMobile.Image".
                var caption = FormFactory.CreateLabel(DataItem.Action == "QIMobile.Image.Thumbnail" ? Localization.GetText("PhotoThumbnailCaption") : Localization.GetText("PhotoOriginalCaption"), null, FormFactory.LabelStyle.Subtle);
                caption.HorizontalTextAlignment = TextAlignment.Center;

                // A Grid with no row or column definitions puts all children in one cell, so
                // anything added after the image is drawn on top of it.
                var imageContainer = new Xamarin.Forms.Grid();
                imageContainer.Children.Add(CreateImage());

                // A view can have only one parent, which is why the share button was left out of
                // the toolbar on Android and is instead placed in the grid's bottom-right corner,
                // over the image.
                if (Device.RuntimePlatform == Device.Android)
                {
                    originalPhotosToolbar.HorizontalOptions = LayoutOptions.End;
                    originalPhotosToolbar.VerticalOptions = LayoutOptions.End;
                    imageContainer.Children.Add(originalPhotosToolbar);
                }

                // Stacks vertically: image (with the Android overlay), then caption, then the
                // button row.
                return FormFactory.WrapToStackLayout(StackOrientation.Vertical,imageContainer, caption, thumbnailPhotosToolbar);
            }

            return CreateImage();
        }

          

        /// <summary>
        /// Does nothing while ImageData is null; otherwise pushes a ZoomableImagePage, titled with
        /// the page adapter's title, onto the main navigation stack.
        /// </summary>
        private async Task ShowImage()
        {
            if (imageDataContext.ImageData!=null)
            {
                await PageAdapter.MainNavigationPage.PushAsync(new ZoomableImagePage(PageAdapter.Title, imageDataContext.ImageData));
            }
        }

        public override bool IsScrollable => false;

        public override int HorizontalWeight => 60;
    }
}
