/*
 * Keeps attachment files in isolated storage, in a folder scoped to the session user and the
 * current server, and uploads them to the server through a dataset record. Each stored file is
 * named by a key that joins the original base name, a new GUID and the extension with "$$". An
 * upload first asks the server for the single record matching the key. It then sends the file in
 * blocks of up to 4 MiB by editing that record's fields and posting the same form back each time,
 * and it attaches the MD5 of the whole file to the final block. An expired ticket triggers a login
 * and then restarts the upload from the search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CorePCL;
using FENDANIA.DataModel;

namespace FENDANIA
{
    /// <summary>
    /// Manages locally stored attachments and their upload to the server.
    /// </summary>
    public class AttachmentManager
    {
        private QISession session;

        /// <summary>
        /// Isolated storage holding the attachment files.
        /// </summary>
        internal CorePCL.IIsolatedStorage Storage
        {
            // The getter resolves the storage from ServiceLocator if the field is null. The setter
            // replaces the storage that the other members also read through the field.
            get => storage ?? (storage = ServiceLocator.Instance.GetService<IIsolatedStorage>());
            set => storage = value;
        }
        private IIsolatedStorage storage = ServiceLocator.Instance.GetService<IIsolatedStorage>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="session">QI session.</param>
        public AttachmentManager(QISession session)
        {
            this.session = session;
        }

        public string Folder
		{ get => string.Format("{0}_{1}_{2}/", "Attachments", session.Configuration.SessionUserName,
					Uri.EscapeDataString(session.Configuration.GetCurrentConnection().GetServerUrl())); }

        /// <summary>
        /// Key is file + guid + extension.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="guid">Guid.</param>
        /// <param name="extension">Extension.</param>
        /// <returns></returns>
        internal string CreateKey(string fileName, string guid, string extension)
        {
            // For example, "scan", a GUID g and ".pdf" give "scan$$g$$.pdf". The extension keeps
            // its leading dot, and the GUID keeps repeated adds of the same file apart.
            return fileName + "$$" + guid + "$$" + extension;
        }

        /// <summary>
        /// Adds attachment.
        /// </summary>
        /// <param name="stream">Content stream to add.</param>
        /// <param name="fullPath">Full original path.</param>
        /// <returns></returns>
        public async Task<string> AddAttachment(Stream stream, string fullPath)
        {
            Log.WriteLine($"[AttachmentManager] AddAttachment called - fullPath={fullPath}");
            Log.WriteLine($"[AttachmentManager] Stream info: CanRead={stream.CanRead}, CanSeek={stream.CanSeek}, Position={stream.Position}");
            if (stream.CanSeek)
            {
                Log.WriteLine($"[AttachmentManager] Stream Length={stream.Length}");
            }
            
            // For example, "/docs/photo.jpg" splits into "photo" and ".jpg"; the folder part of
            // the path is discarded.
            var key = CreateKey(Path.GetFileNameWithoutExtension(fullPath), Guid.NewGuid().ToString(), Path.GetExtension(fullPath));
            Log.WriteLine($"[AttachmentManager] Generated key={key}");
            
            var fileWithFolder = Path.Combine(Folder, key);
            Log.WriteLine($"[AttachmentManager] Target path={fileWithFolder}");
            Log.WriteLine($"[AttachmentManager] Folder={Folder}");
            
            try
            {
                // The destination is disposed before the key is returned, so the write has
                // finished when the caller receives the key.
                using (var dest = await storage.Create(fileWithFolder))
                {
                    Log.WriteLine($"[AttachmentManager] Destination stream created: CanWrite={dest.CanWrite}");
                    // Task.Run moves the synchronous copy off the calling thread.
                    await Task.Run(() =>
                    {
                        // Note: After CopyStream, Position will be at EOF, but data IS written to file
                        StreamUtils.CopyStream(stream, dest);
                    });
                    Log.WriteLine($"[AttachmentManager] Stream copied, bytes written to dest: Position={dest.Position}");
                }
                Log.WriteLine($"[AttachmentManager] AddAttachment SUCCESS - key={key}");
            }
            catch (Exception ex)
            {
                Log.WriteLine($"[AttachmentManager] AddAttachment ERROR: {ex.GetType().Name}: {ex.Message}");
                Log.WriteLine($"[AttachmentManager] AddAttachment StackTrace: {ex.StackTrace}");
                // The error is logged and then rethrown, so callers see the original exception
                // instead of a key.
                throw;
            }
            return key;
        }

        /// <summary>
        /// Adds or changes attachment.
        /// </summary>
        /// <param name="stream">Content stream to add.</param>
        /// <param name="key">Existing attachment key.</param>
        /// <returns></returns>
        public async Task<string> AddAttachmentByKey(Stream stream, string key)
        {
            // Writes to the path derived from the given key, so a caller can reuse a key from
            // AddAttachment and the other methods still find the file.
            var fileWithFolder = Path.Combine(Folder, key);
            using (var dest = await Storage.Create(fileWithFolder))
            {
                await Task.Run(() =>
                {
                    StreamUtils.CopyStream(stream, dest);
                });
            }
            return key;
        }

        /// <summary>
        /// Returns list of locally stored attachments.
        /// </summary>
        /// <returns>List of attachments.</returns>
        public async Task<List<string>> GetAttachments()
        {
            // Storage names are filtered on their file-name part only, which holds the "$$" of
            // every key that CreateKey makes.
            return (await storage.GetNames(Folder)).ToList().FindAll(s => Path.GetFileName(s).Contains("$$"));
        }

        /// <summary>
        /// Opens attachment for reading.
        /// </summary>
        /// <param name="key">Attachment key to open.</param>
        /// <returns>Stream to read.</returns>
        public async Task<Stream> OpenAttachment(string key)
        {
            var fileWithFolder = Path.Combine(Folder, key);
            return await storage.OpenRead(fileWithFolder);
        }

        /// <summary>
        /// Deletes attachment locally.
        /// </summary>
        /// <param name="key">Attachment key to delete.</param>
        /// <returns></returns>
        public async Task<bool> DeleteAttachment(string key)
        {
            var fileWithFolder = Path.Combine(Folder, key);
            return await storage.Delete(fileWithFolder);
        }
        /// <summary>
        /// File name + extension is stored on the server so the key is just the file name part.
        /// </summary>
        /// <param name="key">Attachement key</param>
        /// <returns></returns>
        public async Task<bool> UploadAttachment(string key)
        {
            // save stream to qiserver
            // check previous result. If ticked has expired automatically log back in and re-call this method
            Log.WriteLine($"[AttachmentManager] UploadAttachment started - key={key}");
            // Keys contain no folder part, so this yields the full key, including the GUID and
            // extension, and that full key is the value searched on the server.
            string fileName = Path.GetFileName(key);
            Log.WriteLine($"[AttachmentManager] UploadAttachment - searching for record with fileName={fileName}");
            var result = await session.ProcessDataAsync(CreateFilterForm(fileName));
            Log.WriteLine($"[AttachmentManager] UploadAttachment - ProcessData result: Status={result.Status}");
            
            // After a successful login, the whole method runs again from the search; a failed
            // login returns false.
            if (result.Status == QISession.ResultStatusEnum.TicketExpired)
            {
                Log.WriteLine($"[AttachmentManager] UploadAttachment - Ticket expired, trying re-login");
                var res = await session.LoginAsync();
                Log.WriteLine($"[AttachmentManager] UploadAttachment - Re-login result: Status={res.Status}");
                if (res.Status == QISession.ResultStatusEnum.OK)
                {
                    return await UploadAttachment(key);
                }
                Log.WriteLine($"[AttachmentManager] UploadAttachment FAILED - re-login failed");
                return false;
            }
            if (result.Status != QISession.ResultStatusEnum.OK)
            {
                Log.WriteLine($"[AttachmentManager] UploadAttachment FAILED - ProcessData status is not OK: {result.Status}");
                return false;
            }
            // Computed null-safely only for the log line; the check below reads the same path
            // directly.
            int recordCount = result.Form?.DataModule?.Datasets?[0]?.Records?.Count ?? 0;
            Log.WriteLine($"[AttachmentManager] UploadAttachment - Found {recordCount} records for fileName={fileName}");
            
            // Exactly one server record must match. Zero or several matches return false before
            // any data is sent.
            if (result.Form.DataModule.Datasets[0].Records.Count != 1)
            {
                Log.WriteLine($"[AttachmentManager] UploadAttachment FAILED - expected 1 record, got {recordCount}");
                return false;
            }
            // 4096 × 1024 = 4,194,304 bytes per block; one buffer is reused for every block.
            const int maxBlockSize = 4096 * 1024;
            var buffer = new byte[maxBlockSize];
            int read;
            int offset = 0;
            int partNumber = 0;
            var fileWithFolder = Path.Combine(Folder, key);
            Log.WriteLine($"[AttachmentManager] UploadAttachment - Starting file upload from: {fileWithFolder}");
            using (var src = await storage.OpenRead(fileWithFolder))
            {
                long totalSize = src.Length;
                Log.WriteLine($"[AttachmentManager] UploadAttachment - File size: {totalSize} bytes");
                
                using (var md5Hash = MD5.Create())
                {
                    // Hashing reads the stream to its end, so it is rewound before the blocks are
                    // read. This needs the storage stream to be seekable.
                    var hash = md5Hash.ComputeHash(src);
                    Log.WriteLine($"[AttachmentManager] UploadAttachment - MD5 hash computed");
                    src.Seek(0, SeekOrigin.Begin);
                    
                    // An empty file is still sent as one empty part, which carries the hash.
                    while ((read = src.Read(buffer, 0, maxBlockSize)) > 0 || partNumber == 0)
                    {
                        partNumber++;
                        // A block is the last one when it reaches the end of the file. For
                        // example, a 10 MiB file is sent as 4 MiB, 4 MiB and 2 MiB parts, and the
                        // hash goes with the third.
                        bool isLastPart = offset + read == totalSize;
                        Log.WriteLine($"[AttachmentManager] UploadAttachment - Uploading part {partNumber}: offset={offset}, size={read}, isLast={isLastPart}");
                        
                        // The same result.Form object is edited and posted for every part, so each
                        // post carries only the fields set for that part.
                        var formPart = UpdateFormForUpload(result.Form, fileName, src.Length, offset, buffer, read, isLastPart, hash);
                        var partResult = await session.ProcessDataAsync(formPart);
                        Log.WriteLine($"[AttachmentManager] UploadAttachment - Part {partNumber} result: Status={partResult.Status}");
                        // A failed part stops the upload immediately with false; no part is
                        // retried.
                        if (partResult.Status != QISession.ResultStatusEnum.OK)
                        {
                            Log.WriteLine($"[AttachmentManager] UploadAttachment FAILED - Part {partNumber} upload failed");
                            return false;
                        }
                        // The next part's offset is the running count of bytes already read. The
                        // example gives 0, 4,194,304 and 8,388,608.
                        offset += read;
                    }
                    
                    Log.WriteLine($"[AttachmentManager] UploadAttachment SUCCESS - Uploaded {partNumber} parts, total {offset} bytes");
                }
            }
            return true;
        }

        // this is the form for filtering. For the ids you have to register two new fields on that dataset
        // first: name for searching tehe file. Datatype for searching is the value of the name
        // Second: just uint as for the data you send
        private Form CreateFilterForm(string fileName)
        {
            // Builds a search form with one dataset whose filter compares one field to the file
            // name. The file name is written between single quotes in the filter text, with each
            // quote in it doubled.
            var f = new Form();
            f.DataModule = new DataModule();
            f.DataModule.Datasets = new List<Dataset>();
            var d = new Dataset()
            {
                DSID = "1421329,11241",
                Filter = string.Format(@"""{0}"" = '{1}'", "1421389,11241", fileName.Replace("'", "''"))
            };
            f.DataModule.Datasets.Add(d);
            return f;
        }

        private Form UpdateFormForUpload(Form template, string fileName, Int64 totalSize, int offset, byte[] data, int dataSize, bool lastBlock, byte[] hash)
        {
            // Picks the record that has any field value equal to the file name. It removes all
            // other records and clears the filter, so the form posted back carries only that
            // record and no search condition.
            var r = template.DataModule.Datasets[0].Records.Find(
                o => (o.FieldValues.Exists(pair => pair.Value == fileName)));
            if (r == null)
                return null;
            template.DataModule.Datasets[0].Records.RemoveAll(rc => !ReferenceEquals(rc, r));
            template.DataModule.Datasets[0].Filter = null;
            // All values are sent as strings. The total size and offset go on every part, but the
            // hex MD5 goes only on the last one.
            r.SetFieldValue(new FieldDef { Name = "1421333,11241" }, totalSize.ToString());
            r.SetFieldValue(new FieldDef { Name = "1421353,11241" }, offset.ToString());
            if (lastBlock)
            {
                r.SetFieldValue(new FieldDef { Name = "1421334,11241" }, Helpers.ByteArrayToHexString(hash));
            }
            // Only the first dataSize bytes are encoded, so a short final read does not send stale
            // bytes left in the buffer from the previous block.
            r.SetFieldValue(new FieldDef { Name = "1421350,11241" }, System.Convert.ToBase64String(data, 0, dataSize));
            return template;
        }
    }
}
