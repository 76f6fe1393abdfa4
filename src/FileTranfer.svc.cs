using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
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
        private const string StorageConnString = "DefaultEndpointsProtocol=http;AccountName=examplestorage;AccountKey=<storage-account-key>";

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

 
        public RemoteFileInfo DownloadFile(DownloadRequest request)
        {
            MemoryStream targetStream = new MemoryStream();

            try
            {
                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(StorageConnString);

                CloudBlobClient serviceClient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer container = serviceClient.GetContainerReference("test");

                CloudBlockBlob blob = container.GetBlockBlobReference(request.FileName);

                if (!blob.Exists()) throw new FileNotFoundException("File not found", request.FileName);

                // download...
                blob.DownloadToStream(targetStream);
                targetStream.Position = 0;

                RemoteFileInfo result = new RemoteFileInfo();

                result.FileName = request.FileName;
                result.Length = 0;
                result.FileByteStream = targetStream;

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
                string path = System.IO.Path.Combine(request.DirectoryName + "/", request.FileName);
                CloudBlockBlob blob = container.GetBlockBlobReference(path);

                if (blob.Exists())
                {
                    blob.Delete();
                }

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
                IEnumerable<IListBlobItem> blobitem = container.ListBlobs(RemoteLocation, true);

                foreach (IListBlobItem item in blobitem)
                {
                    result.Add(new ServerFileInfo() { FileName = item.StorageUri.PrimaryUri.ToString(), Length = 0 });
                }
              
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void RemoveFile(string DirectoryName, string FileName)
        {
            try
            {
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
                string result = "";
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
            List<ServerDirectoryInfo> dirList = new List<ServerDirectoryInfo>();

             return dirList;
        }

        public byte[] ReadFileByStream(string DirectoryName, string FileName)
        {
            byte[] result = new byte[0];
            try
            {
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
         }

        public void MoveFile(string SourceFileName, string TargetFileName, bool IsOverWrite)
        {
         }

        public void MoveFile(string SourceFileName, string TargetDirectory, string TargetFileName)
        {
         }

        public void CopyFile(string SourceFileName, string TargetDirectory, string TargetFileName, bool IsOverWrite)
        {
         }

        public void CreateFolder(string ParentDirectoryName, string DirectoryName)
        {
         }

        public void DeleteFolder(string DirectoryName)
        {
         }

        public void RenameFolder(string ParentDirectoryName, string OldDirectoryName, string NewDirectoryName)
        {
         }
    }
}
