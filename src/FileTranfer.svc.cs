/*
 * Stores, reads, lists, copies, moves and deletes files as block blobs in one fixed Azure Storage
 * container over WCF, using "directory/file" blob names. Each operation parses the account from
 * the StorageConnString app setting. Most go through GetContainer, which creates the container if
 * it is absent, while DownloadFile and GetRemoteFileInfo only take a reference to it. A copy
 * downloads the blob into memory and then uploads it, and moves and folder renames copy then
 * delete each blob. Folders exist only as name prefixes plus an empty marker blob from
 * CreateFolder. GetRemoteFileInfo returns null on failure; every other public operation rethrows
 * as a FaultException carrying only the original message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.ServiceModel;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using System.ServiceModel.Activation;
using System.Web.Security;

namespace Service
{
    public class FileTranfer : IFileTransfer
    {
        // Parse the connection string.
        private static readonly string StorageConnString = System.Configuration.ConfigurationManager.AppSettings["StorageConnString"];

        /// <summary>
        /// Any exception from Parse, such as a FormatException or ArgumentException for a malformed
        /// setting, propagates to the caller, and the public operations turn it into a fault.
        /// </summary>
        static CloudStorageAccount CreateStorageAccountFromConnectionString(string storageConnectionString)
        {
            CloudStorageAccount storageAccount;
            try
            {
                storageAccount = CloudStorageAccount.Parse(storageConnectionString);
            }
            catch (FormatException)
            {
                throw;
            }
            catch (ArgumentException)
            {
                throw;
            }
            return storageAccount;
        }

        /// <summary>
        /// Creating the container if it does not exist costs an extra storage request on each call
        /// that comes through here.
        /// </summary>
        static CloudBlobContainer GetContainer()
        {
            CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(StorageConnString);
            CloudBlobContainer container = storageAccount.CreateCloudBlobClient().GetContainerReference("test");
            container.CreateIfNotExists();
            return container;
        }

        /// <summary>
        /// 파일 복사 (IsOverWrite 가 false 이면 있는 파일은 그대로 두고 오류)
        /// </summary>
        static void Copy(CloudBlobContainer container, string SourceFileName, string TargetFileName, bool IsOverWrite)
        {
            // Holds the whole source blob in memory; Position is reset so the upload reads from
            // the first byte.
            MemoryStream stream = new MemoryStream();
            container.GetBlockBlobReference(SourceFileName).DownloadToStream(stream);
            stream.Position = 0;
            // With IsOverWrite false, the if-not-exists condition makes the upload throw a storage
            // exception when the target already exists, leaving that target unchanged; with true,
            // it is replaced.
            container.GetBlockBlobReference(TargetFileName).UploadFromStream(stream, IsOverWrite ? null : AccessCondition.GenerateIfNotExistsCondition());
        }

 
        public RemoteFileInfo DownloadFile(DownloadRequest request)
        {
            // Not disposed here: it is handed to the caller as FileByteStream, which
            // RemoteFileInfo.Dispose closes.
            MemoryStream targetStream = new MemoryStream();

            try
            {
                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(StorageConnString);

                CloudBlobClient serviceClient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer container = serviceClient.GetContainerReference("test");

                CloudBlockBlob blob = container.GetBlockBlobReference(request.FileName);

                // A missing blob becomes a FileNotFoundException before any download starts.
                if (!blob.Exists()) throw new FileNotFoundException("File not found", request.FileName);

                // download...
                blob.DownloadToStream(targetStream);
                // Rewound so the stream is sent from its first byte.
                targetStream.Position = 0;

                RemoteFileInfo result = new RemoteFileInfo();

                result.FileName = request.FileName;
                // Length is always sent as 0, not the blob's size.
                result.Length = 0;
                result.FileByteStream = targetStream;

                return result;
            }
            catch (Exception ex)
            {
                // Only ex.Message reaches the client; the exception type, including
                // FileNotFoundException, is not carried.
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
        }

        public void UploadFile(RemoteFileInfo request)
        {
            try
            {
                // Retrieve storage account from connection string.
                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(StorageConnString);

                // Create the blob client.
                CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();

                // Retrieve a reference to a container.
                CloudBlobContainer container = blobClient.GetContainerReference("test");

                // Create the container if it doesn't already exist.
                container.CreateIfNotExists();
                // The trailing slash makes Path.Combine join without adding a separator:
                // DirectoryName "docs" and FileName "a.txt" give "docs/a.txt". A rooted FileName
                // replaces the directory part entirely.
                string path = System.IO.Path.Combine(request.DirectoryName + "/", request.FileName);
                CloudBlockBlob blob = container.GetBlockBlobReference(path);

                // No access condition is given, so an existing blob of the same name is
                // overwritten.
                blob.UploadFromStream(request.FileByteStream);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
        }
 
        public List<ServerFileInfo> GetRemoteFileInfo(string RemoteLocation)
        {
            try
            {
                List<ServerFileInfo> result = new List<ServerFileInfo>();

                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(StorageConnString);

                CloudBlobClient serviceClient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer container = serviceClient.GetContainerReference("test");
                // A flat listing returns every blob under the prefix at any depth and no directory
                // entries.
                IEnumerable<IListBlobItem> blobitem = container.ListBlobs(RemoteLocation, true);

                foreach (IListBlobItem item in blobitem)
                {
                    // FileName holds the blob's full primary URI rather than its name, and Length
                    // is always 0.
                    result.Add(new ServerFileInfo() { FileName = item.StorageUri.PrimaryUri.ToString(), Length = 0 });
                }
              
                return result;
            }
            catch (Exception)
            {
                // Any failure returns null rather than a fault, so callers must handle null as
                // well as an empty list.
                return null;
            }
        }

        public void RemoveFile(string DirectoryName, string FileName)
        {
            try
            {
                // Deleting a blob that does not exist throws, which reaches the client as a fault.
                GetContainer().GetBlockBlobReference(DirectoryName + "/" + FileName).Delete();
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
        }

        public void CreateFile(string DirectoryName, string FileName, string Contents, bool IsOverWrite)
        {
            try
            {
                CloudBlockBlob blob = GetContainer().GetBlockBlobReference(DirectoryName + "/" + FileName);
                // With IsOverWrite false, an existing blob makes the upload fail and stay
                // unchanged.
                blob.UploadText(Contents, Encoding.UTF8, IsOverWrite ? null : AccessCondition.GenerateIfNotExistsCondition());
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
        }

        public string ReadFile(string DirectoryName, string FileName)
        {
            try
            {
                // Decodes the blob's bytes as UTF-8, the encoding CreateFile writes with.
                string result = GetContainer().GetBlockBlobReference(DirectoryName + "/" + FileName).DownloadText(Encoding.UTF8);
                return result;
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
        }

        public List<ServerDirectoryInfo> GetRemoteDirectoryInfo(string RemoteLocation)
        {
            try
            {
                List<ServerDirectoryInfo> dirList = new List<ServerDirectoryInfo>();

                // A non-flat listing under a trailing-slash prefix groups names by '/', giving one
                // CloudBlobDirectory per immediate subfolder; OfType drops the plain blobs.
                foreach (CloudBlobDirectory directory in GetContainer().ListBlobs(RemoteLocation + "/", false).OfType<CloudBlobDirectory>())
                {
                    string path = directory.Prefix.TrimEnd('/');
                    // For example, Prefix "root/sub/" trims to "root/sub", giving DirName "sub"
                    // and DirPathName "root/sub". A path with no slash stays whole, because
                    // LastIndexOf returns -1.
                    dirList.Add(new ServerDirectoryInfo() { DirName = path.Substring(path.LastIndexOf('/') + 1), DirPathName = path });
                }

                return dirList;
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
        }

        public byte[] ReadFileByStream(string DirectoryName, string FileName)
        {
            byte[] result = new byte[0];
            try
            {
                MemoryStream stream = new MemoryStream();
                GetContainer().GetBlockBlobReference(DirectoryName + "/" + FileName).DownloadToStream(stream);
                // ToArray copies the whole stream content whatever its position.
                result = stream.ToArray();
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
            return result;
        }

        public void CreateFileByStream(string DirectoryName, string FileName, byte[] Contents, bool IsOverWrite)
        {
            try
            {
                CloudBlockBlob blob = GetContainer().GetBlockBlobReference(DirectoryName + "/" + FileName);
                // A null Contents throws at Contents.Length and surfaces as a fault.
                blob.UploadFromByteArray(Contents, 0, Contents.Length, IsOverWrite ? null : AccessCondition.GenerateIfNotExistsCondition());
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
        }

        public void MoveFile(string SourceFileName, string TargetFileName, bool IsOverWrite)
        {
            try
            {
                CloudBlobContainer container = GetContainer();
                // Copy then delete: if the copy fails, for example because the target exists and
                // IsOverWrite is false, the source stays. If the delete fails, both blobs remain.
                Copy(container, SourceFileName, TargetFileName, IsOverWrite);
                container.GetBlockBlobReference(SourceFileName).Delete();
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
        }

        public void MoveFile(string SourceFileName, string TargetDirectory, string TargetFileName)
        {
            try
            {
                // Always overwrites. The inner call's FaultException is wrapped again here, but
                // the client sees the same text, since each wrap copies ex.Message.
                MoveFile(SourceFileName, TargetDirectory + "/" + TargetFileName, true);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
        }

        public void CopyFile(string SourceFileName, string TargetDirectory, string TargetFileName, bool IsOverWrite)
        {
            try
            {
                // Unlike MoveFile, the source blob is left in place.
                Copy(GetContainer(), SourceFileName, TargetDirectory + "/" + TargetFileName, IsOverWrite);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
        }

        public void CreateFolder(string ParentDirectoryName, string DirectoryName)
        {
            // The marker blob's name ends in a slash, so it matches listings with the prefix
            // ParentDirectoryName/DirectoryName/, and DeleteFolder removes it along with the rest.
            try
            {
                // 빈 폴더도 목록에 나오도록 폴더 표시용 빈 파일을 만듭니다.
                GetContainer().GetBlockBlobReference(ParentDirectoryName + "/" + DirectoryName + "/").UploadText("");
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
        }

        public void DeleteFolder(string DirectoryName)
        {
            try
            {
                // Deletes every blob at any depth under the prefix, including CreateFolder's
                // marker. The trailing slash keeps "docs2" from matching "docs". Blobs deleted
                // before a failure stay deleted.
                foreach (CloudBlob blob in GetContainer().ListBlobs(DirectoryName + "/", true).OfType<CloudBlob>())
                {
                    blob.Delete();
                }
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
        }

        public void RenameFolder(string ParentDirectoryName, string OldDirectoryName, string NewDirectoryName)
        {
            try
            {
                CloudBlobContainer container = GetContainer();
                // The trailing slash keeps a sibling such as "ab" from matching when renaming "a".
                string oldPath = ParentDirectoryName + "/" + OldDirectoryName + "/";
                foreach (CloudBlob blob in container.ListBlobs(oldPath, true).OfType<CloudBlob>())
                {
                    // Each blob keeps its path below the old folder: parent "p", old "a", new "b"
                    // give oldPath "p/a/"; blob "p/a/x/y.txt" becomes Substring(4) "x/y.txt" and
                    // then "p/b/x/y.txt". Targets are overwritten, and a failure part-way leaves
                    // some blobs moved and others not.
                    Copy(container, blob.Name, ParentDirectoryName + "/" + NewDirectoryName + "/" + blob.Name.Substring(oldPath.Length), true);
                    blob.Delete();
                }
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            finally
            {
            }
        }
    }
}
