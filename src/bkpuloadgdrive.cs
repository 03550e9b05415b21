/*
 * Runs as a single-instance polling service that uploads pending backup zip files to Google Drive
 * and records each upload's progress through the data layer. Main takes a global mutex, authorizes
 * with OAuth using a token cached under the Credential folder, builds one DriveService, stores the
 * account's user and quota details, then calls doProcess every 60 seconds. doProcess reads pending
 * rows and hands each to dotask. dotask ensures a customer folder with Backup and Archive
 * subfolders exists, moves older backups to Archive for full backups, and starts or resumes a
 * resumable upload. The upload event handlers read the static gi_id, file_path and file_size of
 * the current row, so rows must be handled one at a time.
 */
using System;
using System.Net;
using System.Data;
using System.Threading;
using System.IO;
using System.Reflection;
using log4net;
using System.Collections.Generic;
using System.Configuration;
using bkpuloadgdrive_datalayer;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Upload;

namespace bkpuloadgdrive
{
    class bkpuloadgdrive
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Held in a static field so the mutex stays referenced, and therefore owned, for the whole
        /// life of the process.
        /// </summary>
        private static Mutex mutex = null;
        const string ApplicationName = "bkpuloadgdrive";
        /// <summary>
        /// Rows from the last getPending call.
        /// </summary>
        public static System.Data.DataTable dt;
        public static bkpuloadgdrive_datalayer.bkpuloadgdrive_datalayer objDl;
        /// <summary>
        /// Id of the row being processed; the upload event handlers use it to know which row to
        /// update.
        /// </summary>
        static string gi_id;
        /// <summary>
        /// Set by DirectoryStructure only for "upload" rows, so resumed rows see whatever values
        /// the last such row left here.
        /// </summary>
        static string folder_id;
        static string backup_folder_id;
        static string archive_folder_id;
        static string file_path;
        /// <summary>
        /// Kept as a double so that BytesSent / file_size divides in floating point instead of
        /// truncating to zero.
        /// </summary>
        static double file_size;
        static UserCredential credential;
        /// <summary>
        /// Prefixed with "EvveVo_" in Main; that prefix is what sends getfolderid and
        /// createDirectory into their customer-folder branches.
        /// </summary>
        static string custid;
        static void Main(string[] args)
        {
            bool createdNew;
            // The "Global\\" prefix makes the name visible across Windows sessions; createdNew is
            // false when another process already holds it.
            mutex = new System.Threading.Mutex(true, "Global\\" + ApplicationName, out createdNew);
            if (!createdNew)
            {
                // App is already running! Exit the application.
                log.Info("bkpuloadgdrive is already running! Exiting the application.");
                System.Console.WriteLine("bkpuloadgdrive is already running! Exiting the application.");
                return;
            }

            // DriveFile limits access to files this app created or opened.
            string[] Scopes = { DriveService.Scope.DriveFile };

            // install or update google oauth token file in dir _\Credential.

            try
            {
                // A missing args[0] throws here and is caught by the outer catch, which logs it at
                // Info level.
                objDl = new bkpuloadgdrive_datalayer.bkpuloadgdrive_datalayer(args[0]);
                custid = objDl.getCustId();
                custid = "EvveVo_" + custid;

                using (var stream =
                    new FileStream(AppDomain.CurrentDomain.BaseDirectory + "Credential/client_secret.json",
                        FileMode.Open, FileAccess.Read))
                {
                    string credPath = AppDomain.CurrentDomain.BaseDirectory + "Credential";
                    // Blocks on the async call; on the first run the user consents in a browser,
                    // and later runs reuse the token that FileDataStore keeps in credPath under
                    // the key "user".
                    credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                            GoogleClientSecrets.Load(stream).Secrets,
                            Scopes,
                            "user",
                            CancellationToken.None,
                            new Google.Apis.Util.Store.FileDataStore(credPath, true)).Result;
                    log.Info("Credential file saved to: " + credPath);
                }

                // Create Drive API service.
                var service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = ApplicationName,
                    BaseUri = ConfigurationManager.AppSettings["DriveBaseUri"],
                });

                // Each 10 MB chunk is one HTTP request, so this replaces HttpClient's 100-second
                // default with 60 minutes for slow links.
                service.HttpClient.Timeout = new TimeSpan(0, 60, 0);// 60 min

                // user info update
                var aboutRequest = service.About.Get();
                aboutRequest.Fields = "user,storageQuota";
                var about = aboutRequest.Execute();
                // Limit and Usage are nullable longs; a missing value becomes an empty string.
                objDl.updateUserDtl(about.User.DisplayName, about.User.EmailAddress, about.User.PhotoLink, about.StorageQuota.Limit.ToString(), about.StorageQuota.Usage.ToString());

                // The result is only logged; nothing later depends on it.
                if (!HttpListener.IsSupported)
                {
                    log.Error("http listner not supported");
                }

                try
                {
                    // An exception from any row leaves this loop, and Main then returns, so
                    // polling stops until the process is started again.
                    while (true)
                    {
                        doProcess(service);
                        Thread.Sleep(60000);//60 sec

                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.ToString());
                }
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }

        }

        /// <summary>
        /// Rows run sequentially; because Upload and Resume block until finished, each row's event
        /// handlers complete before the next row sets gi_id.
        /// </summary>
        static void doProcess(DriveService service)
        {
            //on start and repeat for every x secs
            dt = objDl.getPending();
            foreach (DataRow dr in dt.Rows)
            {
                // Both values are written before dotask runs because the event handlers and
                // moveToArchive read them.
                gi_id = dr["gi_id"].ToString();
                file_path = dr["gi_path"].ToString();
                switch (dr["gi_status"].ToString())
                {
                    case "upload":
                        // Field<string> yields null for a DBNull URI; the "upload" path never
                        // reads it.
                        dotask("upload", file_path, service, dr.Field<string>("gi_uri"));
                        break;
                    // "uploading" (set by Upload_ProgressChanged) and "pending" (set by
                    // Upload_SessionData) both resume from the stored session URI; any other
                    // status is skipped.
                    case "uploading":
                    case "pending":
                        dotask("pending", file_path, service, dr.Field<string>("gi_uri"));
                        break;
                }
            }

        }

        static void dotask(string status, string filename, DriveService service, string uri)
        {
            log.Info("status : " + status);
            if (status.Equals("upload"))
            {
                // Only new uploads look up or create the folders; on a duplicate folder the row's
                // status is left unchanged, so the next poll tries it again.
                if (!DirectoryStructure(service))
                {
                    return;
                }
                // The match ignores case, so a path such as "D:\bk\Full_backup.zip" moves every
                // current item in Backup to Archive before the new file is uploaded.
                if (file_path.ToLower().Contains("full"))
                {
                    moveToArchive(service);
                }
            }

            if (System.IO.File.Exists(filename))
            {
                var fileMetadata = new Google.Apis.Drive.v3.Data.File()
                {
                    Name = System.IO.Path.GetFileName(filename),
                    MimeType = "application/zip",
                    Parents = new List<string>() { backup_folder_id }
                };

                // The sharing flags let other processes read or delete the file while it is being
                // uploaded.
                using (var fileStream = new System.IO.FileStream(filename,
                        System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read | System.IO.FileShare.Delete))
                {
                    file_size = fileStream.Length;
                    FilesResource.CreateMediaUpload request = service.Files.Create(fileMetadata, fileStream, "application/zip");
                    // 10,240,000 bytes per request; a 100,000,000-byte file goes up in 10 chunks,
                    // and each chunk raises ProgressChanged.
                    request.ChunkSize = 10240 * 1000; // 10 mb
                    // The handlers are attached before Upload so that the session URI is saved
                    // before the first chunk is sent.
                    request.UploadSessionData += Upload_SessionData;
                    request.ProgressChanged += Upload_ProgressChanged;
                    request.ResponseReceived += Upload_ResponseReceived;
                    if (status.Equals("pending"))
                    {
                        // This continues the session whose URI was saved by
                        // Upload_SessionData. Only the bytes the server has not yet confirmed
                        // are sent again.
                        request.Resume(new Uri(uri));
                    }
                    else
                    {
                        // Runs synchronously; the returned progress is ignored, and the outcome is
                        // seen only through the event handlers.
                        request.Upload();
                    }
                }


            }
            else
            {
                log.Info("File not found : " + filename);
                // Clears the stored URI and marks the row so it takes neither branch in doProcess.
                objDl.updateStatus(gi_id, "filenotfound", "", "");
            }
        }
        /// <summary>
        /// Builds the hierarchy top-down: customer folder, then Backup and Archive under it, each
        /// looked up first and created only when absent.
        /// </summary>
        static bool DirectoryStructure(DriveService service)
        {
            folder_id = getfolderid(service, custid, "");
            // Each step returns false on duplicates, and the row is then left for the next poll.
            if (folder_id == "error")
            {
                log.Error("Multiple '" + custid + "' folder found");
                return false;
            }
            else if (folder_id == "")
            {
                // The new id is needed at once as the parent of Backup and Archive.
                folder_id = createDirectory(service, custid, "");
                log.Info("EvveVo_custid Folder id : " + folder_id);
            }

            backup_folder_id = getfolderid(service, "Backup", folder_id);
            if (backup_folder_id == "error")
            {
                log.Error("Multiple 'Backup' folder found");
                return false;
            }
            else if (backup_folder_id == "")
            {
                backup_folder_id = createDirectory(service, "Backup", folder_id);
                log.Info("Backup Folder id : " + backup_folder_id);
            }

            archive_folder_id = getfolderid(service, "Archive", folder_id);
            if (archive_folder_id == "error")
            {
                log.Error("Multiple 'Archive' folder found");
                return false;
            }
            else if (archive_folder_id == "")
            {
                archive_folder_id = createDirectory(service, "Archive", folder_id);
                log.Info("Backup Folder id : " + archive_folder_id);
            }
            return true;
        }
        /// <summary>
        /// Returns "" when no folder matches, "error" when more than one does, otherwise the single
        /// id. The name picks the query: exactly "EvveVo" matches by equal name anywhere; other
        /// names containing "EvveVo" use a contains match with no parent; "Archive" and "Backup"
        /// are limited to parent_folder_id. Any other name leaves fileList null, so callers must
        /// pass one of these.
        /// </summary>
        static string getfolderid(DriveService service, string folder_name, string parent_folder_id)
        {
            string folderid = "";
            Google.Apis.Drive.v3.Data.FileList fileList = null;
            Google.Apis.Drive.v3.FilesResource.ListRequest listRequest = null;
            if (folder_name.Equals("EvveVo"))
            {
                listRequest = service.Files.List();
                listRequest.Q = "mimeType='application/vnd.google-apps.folder' and name = '" + folder_name + "' and trashed = false";
                listRequest.Spaces = "drive";
                // Only the first page of results is examined; nextPageToken is requested but not
                // followed.
                listRequest.Fields = "nextPageToken, files(id, name)";
                fileList = listRequest.Execute();
            }
            else if (folder_name.Contains("EvveVo"))
            {
                listRequest = service.Files.List();
                listRequest.Q = "mimeType='application/vnd.google-apps.folder' and name contains '" + folder_name + "' and trashed = false";
                listRequest.Spaces = "drive";
                listRequest.Fields = "nextPageToken, files(id, name)";
                fileList = listRequest.Execute();
            }
            else if (folder_name.Equals("Archive"))
            {
                listRequest = service.Files.List();
                listRequest.Q = "mimeType='application/vnd.google-apps.folder' and name contains '" + folder_name + "' and trashed = false and '" + parent_folder_id + "' in parents";
                listRequest.Spaces = "drive";
                listRequest.Fields = "nextPageToken, files(id, name)";
                fileList = listRequest.Execute();
            }
            else if (folder_name.Equals("Backup"))
            {
                listRequest = service.Files.List();
                listRequest.Q = "mimeType='application/vnd.google-apps.folder' and name contains '" + folder_name + "' and trashed = false and '" + parent_folder_id + "' in parents";
                listRequest.Spaces = "drive";
                listRequest.Fields = "nextPageToken, files(id, name)";
                fileList = listRequest.Execute();
            }

            if (fileList.Files.Count > 1)
            {
                return "error";
            }

            // With zero or one match this leaves "" or that match's id.
            foreach (var file in fileList.Files)
            {
                folderid = file.Id;
            }

            return folderid;
        }

        /// <summary>
        /// The customer folder is created at the root; Archive and Backup take the static folder_id
        /// as parent, not parent_folder_id, so folder_id must already be set, as DirectoryStructure
        /// does.
        /// </summary>
        static string createDirectory(DriveService service, string folder_name, string parent_folder_id)
        {
            Google.Apis.Drive.v3.Data.File fileMetadata = null;
            if (folder_name.Contains("EvveVo"))
            {
                log.Info("'EvveVo' Folder not found on Google Drive.So its getting created");
                fileMetadata = new Google.Apis.Drive.v3.Data.File()
                {
                    Name = folder_name,
                    MimeType = "application/vnd.google-apps.folder"
                };
            }
            else if (folder_name.Equals("Archive"))
            {
                log.Info("'Archive' Folder not found on Google Drive.So its getting created");
                fileMetadata = new Google.Apis.Drive.v3.Data.File()
                {
                    Name = folder_name,
                    MimeType = "application/vnd.google-apps.folder",
                    Parents = new List<string>() { folder_id }
                };
            }
            else if (folder_name.Equals("Backup"))
            {
                log.Info("'Backup' Folder not found on Google Drive.So its getting created");
                fileMetadata = new Google.Apis.Drive.v3.Data.File()
                {
                    Name = folder_name,
                    MimeType = "application/vnd.google-apps.folder",
                    Parents = new List<string>() { folder_id }
                };
            }

            var request = service.Files.Create(fileMetadata);
            // Requesting id is what lets the caller read file.Id from the response.
            request.Fields = "id,name";
            var file = request.Execute();
            return file.Id;
        }

        /// <summary>
        /// Needs backup_folder_id and archive_folder_id from DirectoryStructure; each non-trashed
        /// item on the first result page is re-parented from Backup to Archive.
        /// </summary>
        static void moveToArchive(DriveService service)
        {
            // Retrieve the existing parents to remove
            var listRequest = service.Files.List();
            listRequest.Q = "'" + backup_folder_id + "' in parents and trashed = false";
            listRequest.Spaces = "drive";
            listRequest.Fields = "nextPageToken, files(id, name,parents)";

            foreach (var file in listRequest.Execute().Files)
            {
                // RemoveParents takes a comma-separated list, so every current parent is removed;
                // a file with parents ["b1"] gives "b1".
                string prev_parents = String.Join(",", file.Parents);
                // Move the file to the new folder
                var updateRequest = service.Files.Update(new Google.Apis.Drive.v3.Data.File(), file.Id);
                updateRequest.Fields = "id, parents";
                updateRequest.AddParents = archive_folder_id;
                updateRequest.RemoveParents = prev_parents;
                updateRequest.Execute();
                log.Info(file.Name + " moved from Backup (fileid : " + prev_parents + ") to Archive (fileid : " + archive_folder_id + ")");
            }
        }

        /// <summary>
        /// Fires once the server returns the resumable session URI; saving it as "pending" lets
        /// doProcess resume the upload on a later poll or after a restart.
        /// </summary>
        static void Upload_SessionData(Google.Apis.Upload.IUploadSessionData obj)
        {
            log.Info("ses id : " + obj.UploadUri);
            //location header contains resumable session uri
            objDl.updateStatus(gi_id, "pending", obj.UploadUri.ToString(), "");
        }

        /// <summary>
        /// Fires after the final chunk with the created file's metadata; the row is marked
        /// completed with its URI cleared.
        /// </summary>
        static void Upload_ResponseReceived(Google.Apis.Drive.v3.Data.File file)
        {
            log.Info("File ID: " + file.Id);

            objDl.updateStatus(gi_id, "completed", "", "");
            if (file_path.ToLower().Contains("full"))
            {
                deleteFile();
            }
        }

        static void Upload_ProgressChanged(IUploadProgress obj)
        {
            Console.WriteLine(obj.Status + " " + obj.BytesSent);
            log.Info(obj.Status + " " + obj.BytesSent);
            if (obj.BytesSent != 0)
            {
                // Example: 25,600,000 of 100,000,000 bytes gives 25.6, rounded up to "26"; the
                // zero-byte starting report is skipped.
                objDl.updateStatus(gi_id, "uploading", "", Math.Ceiling((obj.BytesSent / file_size) * 100).ToString());
            }
        }


        /// <summary>
        /// Runs only after a full backup finishes; a failure to delete the local file is logged and
        /// does not stop the Drive deletions.
        /// </summary>
        static void deleteFile()
        {
            try
            {
                if (File.Exists(file_path))
                {
                    File.Delete(file_path);
                }

            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }

            // A second service with the same credential and settings as the one in Main.
            var service = new DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = ApplicationName,
                BaseUri = ConfigurationManager.AppSettings["DriveBaseUri"],
            });

            // Files.Delete removes the item without moving it to trash; here it is the Archive
            // folder found or created for this upload.
            service.Files.Delete(archive_folder_id).Execute();
            // Looks up a folder named exactly "EvveVo" anywhere in the drive and deletes it only
            // if the lookup returned a non-empty id.
            string prefix_folder_id = getfolderid(service, "EvveVo", "");
            if (prefix_folder_id != "")
            {
                service.Files.Delete(prefix_folder_id).Execute();
            }

        }
    }
}
