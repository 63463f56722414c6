/*
 * Lets the user attach a photo, video or file to an Edit field and stores whatever string the
 * session's AttachmentManager returns for it in Text. AttachmentCommand builds a list of picker
 * actions, with the camera entries added only when capture is supported and a cancel entry last.
 * It then either runs the single real choice or shows them in an action sheet. Each picker opens
 * the chosen file as a stream and hands it to AddAttachment before writing the result through
 * SetFile. For online attachments, EndEdit later uploads the attachment named in Text and then
 * deletes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FFImageLoading;
using FFImageLoading.Transformations;
using FENDANIA.DataModel;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FENDANIA
{
    public class AttachmentDataContext : FieldViewDataContext<FENDANIA.DataModel.Edit>
    {
        public AttachmentDataContext(FormPageAdapter pageAdapter, Edit dataItem)
            : base(pageAdapter, dataItem)
        {
        }

        /// <summary>
        /// Runs the base save first, then the online upload, so the upload only happens after the
        /// field's value has gone through the normal end-of-edit path.
        /// </summary>
        public async override System.Threading.Tasks.Task EndEdit()
        {

            await base.EndEdit();
            // upload online attachments after saving the form
            if (DataItem.Action == "QIMobile.Attachment.Online" && !string.IsNullOrEmpty(Text))
            {
                // The long-operation indicator shows the attachment string as its message, and
                // EndLongOperation below closes it.
                PageAdapter.MainNavigationPage.BeginLongOperation(PageAdapter.OperationProgress, this.Text);
                // DeleteAttachment runs only when UploadAttachment reports true. After a failed
                // upload the attachment stays where it is, and Text still names it.
                if (await PageAdapter.FormProvider.QISession.AttachmentManager.UploadAttachment(Text))
                {
                    await PageAdapter.FormProvider.QISession.AttachmentManager.DeleteAttachment(Text);
                }

                PageAdapter.MainNavigationPage.EndLongOperation(PageAdapter.OperationProgress);
            }
        }

        public Command AttachmentCommand
        {
            get
            {
                // Each read of the property creates a new Command around the same handler.
                return new Command(async p =>
                {
                    // The last entry is always the cancel action, so a count of 1 leaves nothing
                    // to offer. A count of 2 means one real choice, which runs directly without
                    // showing a sheet.
                    List<ActionAdapter> actionSheet = BuildAddAttachmentActionSheet();
                    string actionResult;
                    if (actionSheet.Count == 1)
                    {
                        return;
                    }
                    else if (actionSheet.Count == 2)
                    {
                        actionSheet.Find(i => !i.IsCancel).Execute();

                    }
                    else
                    {
                        // The sheet is given the cancel caption, no destructive button and the
                        // remaining captions. The returned caption is matched back to its action
                        // by text, so captions must be distinct. Choosing cancel returns the
                        // cancel caption, which finds the cancel entry, and its action does
                        // nothing.
                        actionResult = await PageAdapter.MainNavigationPage.DisplayActionSheet(Localization.GetText("AddAttachmentButton"),
                            actionSheet.Find(a => a.IsCancel).Caption, null, actionSheet.FindAll(i => !i.IsCancel).ConvertAll(i => i.Caption).ToArray());

                        // A null or empty result, as when the sheet is dismissed, runs no action.
                        if (!string.IsNullOrEmpty(actionResult))
                            actionSheet.Find(i => i.Caption == actionResult).Execute();
                    }
                });
            }
        }


        /// <summary>
        /// Text holds entries separated by ';', so "a.png;b.mp4" gives two names. A null Text gives
        /// an empty array, while an empty Text gives one empty string.
        /// </summary>
        public string[] Files
        {
            get
            {
                if (Text != null)
                    return Text.Split(';');
                else
                    return new string[] { };
            }
        }

        /// <summary>
        /// Builds the actions in a fixed order: gallery photo, camera photo, gallery video, camera
        /// video, file, then cancel. The sixth constructor argument is true only for the cancel
        /// entry.
        /// </summary>
        List<ActionAdapter> BuildAddAttachmentActionSheet()
        {
            List<ActionAdapter> actions = new List<ActionAdapter>();
            actions.Add(new ActionAdapter(Localization.GetText("PickImageGallery"), null, false, null, false, false, null,
                async () =>
                {
                    try
                    {
                        // A null result means the user left the picker without choosing, so Text
                        // is left unchanged.
                        FileResult file = await MediaPicker.PickPhotoAsync();
                        if (file == null)
                            return;
                        using (Stream stream = await file.OpenReadAsync())
                        {
                            // The stream and the file's original path go to AddAttachment. Its
                            // return value replaces Text as a whole rather than being appended
                            // with ';'.
                            SetFile(await ((App)App.Current).QISession.AttachmentManager.AddAttachment(stream, file.FullPath));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in picking, reading or adding is logged and its message
                        // shown in an alert, and Text keeps its previous value.
                        CorePCL.Log.WriteLine(ex.ToString());
                        await PageAdapter.MainNavigationPage.DisplayAlert(
                            Localization.GetText("AppName"), ex.Message, Localization.GetText("CancelButton"));
                    }
                }));

            // Camera entries are added only when the device reports capture support. Otherwise the
            // sheet holds just the gallery, file and cancel entries.
            if (MediaPicker.IsCaptureSupported)
            {
                actions.Add(new ActionAdapter(Localization.GetText("PickImageCamera"), null, false, null, false, false, null,
                    async () =>
                    {
                        try
                        {
                            FileResult file = await MediaPicker.CapturePhotoAsync();
                            if (file == null)
                                return;
                            // The captured photo is loaded through FFImageLoading from a stream
                            // the lambda opens on demand. This lets it be transformed and
                            // re-encoded before it is stored.
                            var imageInterface = FFImageLoading.ImageService.Instance.LoadStream(async (cancel) => await file.OpenReadAsync());
                            // On iOS the image is rotated by 90 degrees before encoding, and on
                            // other platforms it is used as captured.
                            if (Device.RuntimePlatform == Device.iOS)
                            {
                                imageInterface.Transform(new RotateTransformation(90));
                            }
                            // The PNG-encoded stream is stored, but the path passed with it is
                            // still the captured file's own path.
                            using (Stream imageStream = await imageInterface.AsPNGStreamAsync())
                            {
                                SetFile(await ((App)App.Current).QISession.AttachmentManager.AddAttachment(imageStream, file.FullPath));
                            }
                        }
                        catch (Exception ex)
                        {
                            CorePCL.Log.WriteLine(ex.ToString());
                            await PageAdapter.MainNavigationPage.DisplayAlert(
                                Localization.GetText("AppName"), ex.Message, Localization.GetText("CancelButton"));
                        }
                    }));
            }

            actions.Add(new ActionAdapter(Localization.GetText("PickVideoGallery"), null, false, null, false, false, null,
                async () =>
                {
                    try
                    {
                        var file = await MediaPicker.PickVideoAsync();
                        if (file == null)
                            return;
                        using (Stream stream = await file.OpenReadAsync())
                        {
                            SetFile(await ((App)App.Current).QISession.AttachmentManager.AddAttachment(stream, file.FullPath));
                        }
                    }
                    catch (Exception ex)
                    {
                        CorePCL.Log.WriteLine(ex.ToString());
                        await PageAdapter.MainNavigationPage.DisplayAlert(
                            Localization.GetText("AppName"), ex.Message, Localization.GetText("CancelButton"));
                    }
                }));
            if (MediaPicker.IsCaptureSupported)
            {

                // The video camera entry stores the captured file's stream as is, with no
                // re-encoding like the photo path.
                actions.Add(new ActionAdapter(Localization.GetText("PickVideoCamera"), null, false, null, false, false, null,
                    async () =>
                    {
                        try
                        {
                            var file = await MediaPicker.CaptureVideoAsync();
                            if (file == null)
                                return;
                            using (Stream stream = await file.OpenReadAsync())
                            {
                                SetFile(await ((App)App.Current).QISession.AttachmentManager.AddAttachment(stream, file.FullPath));
                            }
                        }
                        catch (Exception ex)
                        {
                            CorePCL.Log.WriteLine(ex.ToString());
                            await PageAdapter.MainNavigationPage.DisplayAlert(
                                Localization.GetText("AppName"), ex.Message, Localization.GetText("CancelButton"));
                        }
                    }));
            }
            // The general file picker accepts any file type, and the result is stored the same way
            // as the media entries.
            actions.Add(new ActionAdapter(Localization.GetText("PickFile"), null, false, null, false, false, null,
                async () =>
                {
                    try
                    {
                        FileResult file = await FilePicker.PickAsync();
                        if (file == null)
                            return;
                        using (Stream stream = await file.OpenReadAsync())
                        {
                            SetFile(await ((App)App.Current).QISession.AttachmentManager.AddAttachment(stream, file.FullPath));
                        }
                    }
                    catch (Exception ex)
                    {
                        CorePCL.Log.WriteLine(ex.ToString());
                        await PageAdapter.MainNavigationPage.DisplayAlert(
                            Localization.GetText("AppName"), ex.Message, Localization.GetText("CancelButton"));
                    }
                }));
            // The cancel entry's action is empty. It only supplies the cancel caption for the
            // sheet and absorbs a cancel selection.
            actions.Add(new ActionAdapter(Localization.GetText("CancelButton"), null, false, null, false, true, null
                , () => { }));
            return actions;
        }
        /// <summary>
        /// All pickers write through this method, so the newest attachment string overwrites the
        /// field's Text.
        /// </summary>
        void SetFile(string file)
        {
            this.Text = file;
        }
    }
}
