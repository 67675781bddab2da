/*
 * Stores, checks, fetches and removes pictures in a fixed Azure Blob Storage container, naming
 * each blob "{uid}_{userid}". Each method builds its own BlobContainerClient from the connection
 * string in AppDefines. It returns false without touching blobs when the container is missing, and
 * returns true only when the storage call completes. Exceptions are caught, reported through
 * AppCenterHelpers.TrackError with a method label and the currently selected tracker uid, and
 * turned into a false result.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using EvleVia.Helpers;
using Xamarin.Forms;
using EvleVia.Resources;
using System;

namespace EvleVia.Services
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S101:Types should be named in PascalCase", Justification = "<In attesa>")]
    public class BlobStoragePictureService
    {
        /// <summary>
        /// Container that every method opens; all blob names used by this class live in it.
        /// </summary>
        private static string picturesContainer = "evo-mobile-app-pics";
        public BlobStoragePictureService()
        {

        }

        /// <summary>
        /// Returns true only when a blob named exactly "{uid}_{userid}" exists. A missing
        /// container, no exact match or any error gives false.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Code Smell", "S3776:Refactor this method to reduce its Cognitive Complexity from 19 to the 15 allowed.", Justification = "<In attesa>")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored", Justification = "<In attesa>")]
        public bool ExistsPicture(string uid, int userid)
        {
            var ret = false;
            try
            {
                var container = new BlobContainerClient(AppDefines.EvoAzureStorageConnectionString, picturesContainer);
                if (container.Exists())
                {
                    // List blobs in the container
                    var filename = $"{uid}_{userid}";

                    // GetBlobs treats the name as a prefix, so for uid "abc" and userid 12 it also
                    // lists "abc_123". The exact-name comparison below keeps only "abc_12".
                    var blobs = container.GetBlobs(BlobTraits.None, BlobStates.None, filename, default);
                    if (blobs != null)
                    {
                        // The pageable result fetches its pages as it is enumerated, so storage
                        // errors can surface here rather than at GetBlobs.
                        var matchingBlob = blobs.FirstOrDefault(b => b.Name == filename);
                        if (matchingBlob != null)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Dictionary<string, string> errDictionary;
                try
                {
                    errDictionary = new Dictionary<string, string>
                    {
                        {"method", "BlobStoragePictureService - DeletePicture"},
                        {"device_uid", App.TrackerSelectedUid},
                    };
                }
                catch (Exception)
                {
                    errDictionary = new Dictionary<string, string>
                    {
                        {"method", "BlobStoragePictureService - DeletePicture"},
                        {"device_uid", App.TrackerSelectedUid}
                    };
                }
                // The report carries App.TrackerSelectedUid as device_uid; the uid and userid
                // arguments are not included.
                AppCenterHelpers.TrackError(ex, errDictionary);
            }
            return ret;
        }

        /// <summary>
        /// Deletes the blob "{uid}_{userid}" together with its snapshots; true means the delete
        /// request returned a response.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored", Justification = "<In attesa>")]
        public bool DeletePicture(string uid, int userid)
        {
            var ret = false;
            try
            {
                var container = new BlobContainerClient(AppDefines.EvoAzureStorageConnectionString, picturesContainer);
                if (container.Exists())
                {
                    // DeleteBlob throws a RequestFailedException when the blob does not exist.
                    // Deleting a missing picture therefore ends in the catch, is reported as an
                    // error and returns false.
                    var deleteResponse = container.DeleteBlob($"{uid}_{userid}", DeleteSnapshotsOption.IncludeSnapshots, null);
                    if (deleteResponse != null)
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Dictionary<string, string> errDictionary;
                try
                {
                    errDictionary = new Dictionary<string, string>
                    {
                        {"method", "BlobStoragePictureService - DeletePicture"},
                        {"device_uid", App.TrackerSelectedUid},

                    };
                }
                catch (Exception)
                {
                    errDictionary = new Dictionary<string, string>
                    {
                        {"method", "BlobStoragePictureService - DeletePicture"},
                        {"device_uid", App.TrackerSelectedUid},

                    };
                }
                AppCenterHelpers.TrackError(ex, errDictionary);
            }
            return ret;
        }

        /// <summary>
        /// Writes the most recently modified blob whose name starts with "{uid}_{userid}" to
        /// localFilePath, creating or overwriting that file.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Code Smell", "S3776:Refactor this method to reduce its Cognitive Complexity from 19 to the 15 allowed.", Justification = "<In attesa>")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored", Justification = "<In attesa>")]
        public bool DownloadPicture(string uid, int userid, string localFilePath)
        {
            var ret = false;
            try
            {
                var container = new BlobContainerClient(AppDefines.EvoAzureStorageConnectionString, picturesContainer);
                if (container.Exists())
                {
                    // List blobs in the container
                    var blobs = container.GetBlobs(BlobTraits.None, BlobStates.None, $"{uid}_{userid}", default).ToList();
                    // ToList forces the whole listing here, so an empty prefix match is seen
                    // through Count and returns false without any download.
                    if (blobs != null && blobs.Count > 0)
                    {
                        //eseguo query per prendere il blob con l'ultima data di modifica diversa da null
                        var blob = blobs.Where(b => b.Properties.LastModified != null).OrderByDescending(b => b.Properties.LastModified).FirstOrDefault();
                        // If no listed blob has a LastModified value, blob is null and blob.Name
                        // throws, which is caught and returns false. With "abc_12" and "abc_123"
                        // both listed for uid "abc" and userid 12, whichever was modified last is
                        // downloaded.
                        var downloadInfo = container.GetBlobClient(blob.Name).Download();
                        if (downloadInfo != null)
                        {
                            using var download = downloadInfo.Value;
                            // File.Create truncates an existing file, so a copy that throws
                            // part-way can leave a partial or empty file at localFilePath while
                            // false is returned.
                            using var fileStream = File.Create(localFilePath);
                            download.Content.CopyTo(fileStream);

                            ret = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Dictionary<string, string> errDictionary;
                try
                {
                    errDictionary = new Dictionary<string, string>
                    {
                        {"method", "BlobStoragePictureService - DownloadPicture"},
                        {"device_uid", App.TrackerSelectedUid},
                    };
                }
                catch (Exception)
                {
                    errDictionary = new Dictionary<string, string>
                    {
                        {"method", "BlobStoragePictureService - DownloadPicture"},
                        {"device_uid", App.TrackerSelectedUid}
                    };
                }
                AppCenterHelpers.TrackError(ex, errDictionary);
            }
            return ret;
        }

        /// <summary>
        /// Uploads the local file as blob "{uid}_{userid}"; the overwrite flag true replaces any
        /// picture already stored under that name.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored", Justification = "<In attesa>")]
        public bool UploadPicture(string uid, int userid, string localFilePath)
        {
            var ret = false;
            try
            {
                var container = new BlobContainerClient(AppDefines.EvoAzureStorageConnectionString, picturesContainer);
                if (container.Exists())
                {

                    // A missing or unreadable local file throws here and is reported like a
                    // storage error, giving false.
                    using var uploadFileStream = File.OpenRead(localFilePath);
                    var uploadResponse = container.GetBlobClient($"{uid}_{userid}").Upload(uploadFileStream, true);
                    if (uploadResponse != null)
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Dictionary<string, string> errDictionary;
                try
                {
                    errDictionary = new Dictionary<string, string>
                    {
                        {"method", "BlobStoragePictureService - UploadPicture"},
                        {"device_uid", App.TrackerSelectedUid},
                    };
                }
                catch (Exception)
                {
                    errDictionary = new Dictionary<string, string>
                    {
                        {"method", "BlobStoragePictureService - UploadPicture"},
                        {"device_uid", App.TrackerSelectedUid}
                    };
                }
                AppCenterHelpers.TrackError(ex, errDictionary);
            }
            return ret;
        }





    }

}
