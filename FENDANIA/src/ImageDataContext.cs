/*
 * Keeps an image field as Base64 text and exposes it as bytes and as an image source. It can fill
 * the field from the camera or the gallery, share it, delete it and edit it. On platforms other
 * than UWP, picked photos are loaded with FFImageLoading, optionally downsampled to a size the
 * user picks, and stored as PNG. UWP stores the file bytes as they are. Every change goes through
 * the ImageData setter, which writes Text and notifies ImageSource.
 */
using System;  
using System.IO;
using System.Linq;
using CorePCL;
using FENDANIA.DataModel;
using Xamarin.Essentials;
using Xamarin.Forms;

using FFImageLoading;
using FFImageLoading.Transformations;
using System.Collections.Generic;
using FFImageLoading.Work;
using Syncfusion.SfImageEditor.XForms;
using System.Threading.Tasks;

namespace FENDANIA
{
    public class ImageDataContext : FieldViewDataContext<FENDANIA.DataModel.Image>
    {
		public ImageDataContext(FormPageAdapter pageAdapter, FENDANIA.DataModel.Image dataItem) : base(pageAdapter, dataItem)
		{
		}

		public async override Task BeginEdit()
		{
			await base.BeginEdit();
		}

        public bool CameraAvailable
        {
            get
            {
                return Enabled && MediaPicker.IsCaptureSupported;
            }
        }

		public async override Task RaiseDataPropertiesChanged()
		{
			await base.RaiseDataPropertiesChanged();
			this.RaisePropertyChanged(nameof(ImageSource));
            this.RaisePropertyChanged(nameof(ImageData));
            this.RaisePropertyChanged(nameof(CameraAvailable));
		}

		public Xamarin.Forms.ImageSource ImageSource
		{
			get
			{
                var imageData = this.ImageData;
                if (imageData != null)
				{
					// The stream factory creates a new MemoryStream each time it is called, so the
					// source can be read more than once.
					return Xamarin.Forms.ImageSource.FromStream(() => new MemoryStream(imageData));
				}
				return null;
			}
		}

        public byte[] ImageData
        {
            get
            {
                if (this.Text != null)
                {  
                    // Text is assumed to be valid Base64; other text makes FromBase64String throw.
                    return System.Convert.FromBase64String(this.Text);
                }
                return null;
            }
            set
            {
                if (value == null)
                    this.Text = null;
                else
                    this.Text = System.Convert.ToBase64String(value);
                // Null clears the field. ImageSource is raised here because it is derived from
                // Text.
                this.RaisePropertyChanged(nameof(ImageSource));
            }
        }

		public Command PickImageFromCameraCommand
		{
			get
			{
                return new Command(async () => {
                    // A cancelled size sheet gives null, and then nothing is captured.
                    var photoSize = await ShowPhotoSizeSheet();
                    if (photoSize != null)
                        await PickImageFromCamera(photoSize.Value);
                });
			}
		}

        public Command PickOriginalImageFromCameraCommand
        {
            get
            {
                // Skips the size sheet: the Small size is used when the field's Action is
                // "QIMobile.Image.Thumbnail", and the full size otherwise.
                return new Command(async () => await PickImageFromCamera(this.DataItem.Action == "QIMobile.Image.Thumbnail" ? PhotoSize.Small : PhotoSize.Full));
            }
        }

        private async Task PickImageFromCamera(PhotoSize photoSize)
		{
            var file = await MediaPicker.CapturePhotoAsync();
			if (file == null)
			{
				return;
			}
            if (Device.RuntimePlatform == "UWP") //legacy 
            {
                using (var stream = await file.OpenReadAsync())
                    ImageData = this.GetDataFromStream(stream);
            } else
            {
                var loader = ImageService.Instance.LoadStream(async (arg) => await file.OpenReadAsync());
                if(Device.RuntimePlatform == Device.iOS)
                    loader = loader.Transform(new RotateTransformation(90)); //correct photo from iOS being stored in a inconsistent way
                loader = Downsample(photoSize, loader);
                // The downsampled image is re-encoded as PNG before it is stored.
                using (var stream = await loader.AsPNGStreamAsync())
                {
                    ImageData = this.GetDataFromStream(stream);
                }
            }
		}

		public Command PickImageFromGalleryCommand
		{
			get
			{
                return new Command(async () =>  
                {
                    var photoSize = await ShowPhotoSizeSheet();
                    if (photoSize != null)
                        await PickImageFromGallery(photoSize.Value);
                    });
            }
		}

        public Command PickOriginalImageFromGalleryCommand
        {
            get
            {
                return new Command(async () => await PickImageFromGallery(this.DataItem.Action == "QIMobile.Image.Thumbnail" ? PhotoSize.Small : PhotoSize.Full));
            }
        }

		private async Task PickImageFromGallery(PhotoSize photoSize)
		{
			var file = await MediaPicker.PickPhotoAsync();
			if (file == null)
			{
				return;
			}
			if (Device.RuntimePlatform == "UWP")
			{
				using (var stream = await file.OpenReadAsync())
					ImageData = this.GetDataFromStream(stream);
			}
			else
			{
				var loader = ImageService.Instance.LoadStream(async (arg) => await file.OpenReadAsync());
				loader = Downsample(photoSize, loader);
                using (var stream = await loader.AsPNGStreamAsync())
                {
                    ImageData = this.GetDataFromStream(stream);
                }
			}
		}
        private async Task<PhotoSize?> ShowPhotoSizeSheet()
		{
            var options = new List<Tuple<string, PhotoSize>> 
            {
                new Tuple<string, PhotoSize>(Localization.GetText("PhotoSizeOriginal"), PhotoSize.Full),
                new Tuple<string, PhotoSize>(Localization.GetText("PhotoSizeLarge"), PhotoSize.Large),
                new Tuple<string, PhotoSize>(Localization.GetText("PhotoSizeMedium"), PhotoSize.Medium),
                new Tuple<string, PhotoSize>(Localization.GetText("PhotoSizeSmall"), PhotoSize.Small)
            };
            // The options are offered by caption. The chosen caption is mapped back to its size,
            // and "Cancel" or any text that matches no caption gives null.
            string actionResult = await PageAdapter.MainNavigationPage.DisplayActionSheet(Localization.GetText("PhotoSizeActionButton"), "Cancel", null, options.ConvertAll(o => o.Item1).ToArray());
            return options.Find(x => x.Item1 == actionResult)?.Item2;
        }

        public Command ShareImageCommand
		{
			get
			{
				// Shares a new stream over the current bytes, with the page title and subtitle.
				return new Command(() => ServiceLocator.Instance.GetService<IShareService>().ShareImageStream(new MemoryStream(ImageData),this.PageAdapter.Title, this.PageAdapter.Subtitle));
			}
		}

		public Command DeleteImageCommand
		{
			get
			{
				return new Command(() => ImageData = null);
			}
		}

        public Command EditImageCommand
        {
            get
            {
                return new Command(async () => {
                    ImageEditorPage page = new ImageEditorPage(PageAdapter.Page.Title);
                    page.Editor.Source = Xamarin.Forms.ImageSource.FromStream(() => new MemoryStream(ImageData));
                    page.Editor.ImageSaving += async (s, e) => {
                        // The editor's own save is cancelled; the edited bytes are stored in the
                        // field and the modal page is closed instead.
                        e.Cancel = true;
                        ImageData = this.GetDataFromStream(e.Stream);
                        await PageAdapter.Page.Navigation.PopModalAsync();
                    };
                    var navigationPage = new QINavigationPage(page);
                    await PageAdapter.Page.Navigation.PushModalAsync(navigationPage);
                });
            }
        }

		/// <summary>
		/// Sizes the buffer from the stream's Length, so the stream must report its length. The
		/// loop stops when the buffer is full or Read returns 0.
		/// </summary>
		public byte[] GetDataFromStream(Stream arg)
		{
			byte[] bytes = new byte[arg.Length];
            Log.WriteLine(arg.Length.ToString());
			// a stream may return fewer bytes than asked for, so read until all are in
			for (int read = 0, count; read < bytes.Length && (count = arg.Read(bytes, read, bytes.Length - read)) > 0; read += count)
			{
			}
			return bytes;
		}

		private TaskParameter Downsample(PhotoSize photoSize, TaskParameter t)
		{
			// The sizes 512, 1024 and 2048 go to DownSample for Small, Medium and Large. Full and
			// any other value leave the image unchanged.
			switch (photoSize)
            {
                case PhotoSize.Small:
                    return t.DownSample(512);
                case PhotoSize.Medium:
                    return t.DownSample(1024);
                case PhotoSize.Large:
                    return t.DownSample(2048);
                case PhotoSize.Full:
                default:
                    return t;

			}
		}
	}
}
