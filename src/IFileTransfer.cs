/*
 * Defines the WCF contract and message types for the blob-backed file service. ServerFileInfo and
 * ServerDirectoryInfo are data contracts returned by the listings. Their backing fields start as
 * an empty string or 0, so members that are never set still serialize with a value.
 * DownloadRequest and RemoteFileInfo are message contracts that let a file travel as a stream body
 * with its metadata in headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using System.ServiceModel.Activation;
using System.Web.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Runtime.Serialization;

namespace Service
{ 
    [DataContract]
    public class ServerFileInfo
    {
        private string fileName = "";

        [DataMember]
        public string FileName
        {
            set { this.fileName = value; }
            get { return this.fileName; }
        }

        private long length = 0;

        [DataMember]
        public long Length
        {
            set { this.length = value; }
            get { return this.length; }
        }
    }

    [DataContract]
    public class ServerDirectoryInfo
    {
        private string dirName = "";

        [DataMember]
        public string DirName
        {
            set { this.dirName = value; }
            get { return this.dirName; }
        }

        private string dirPathName = "";

        [DataMember]
        public string DirPathName
        {
            set { this.dirPathName = value; }
            get { return this.dirPathName; }
        }
    }

    [MessageContract]
    public class DownloadRequest
    {
        /// <summary>
        /// The request carries no stream, so the file name can travel in the body.
        /// </summary>
        [MessageBodyMember]
        public string FileName;
    }

    [MessageContract]
    public class RemoteFileInfo : IDisposable
    {
        /// <summary>
        /// MustUnderstand headers must be processed by the receiving side, or the message is
        /// rejected.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public string DirectoryName;

        [MessageHeader(MustUnderstand = true)]
        public string FileName;

        [MessageHeader(MustUnderstand = true)]
        public long Length;

        /// <summary>
        /// The stream is the only body member; WCF streaming needs the body to be just the stream,
        /// which is why the name, directory and length travel as headers.
        /// </summary>
        [MessageBodyMember(Order = 1)]
        public Stream FileByteStream;

        /// <summary>
        /// Closes and clears the stream, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (FileByteStream != null)
            {
                FileByteStream.Close();
                FileByteStream = null;
            }
        }
    }

    /// <summary>
    /// Only the operations declared here are exposed; FileTranfer's public MoveFile overload that
    /// takes IsOverWrite is not part of this contract.
    /// </summary>
    [ServiceContract]
    public interface IFileTransfer
    {
        // 파일전송
        [OperationContract]
        void UploadFile(RemoteFileInfo request);

        [OperationContract]
        RemoteFileInfo DownloadFile(DownloadRequest request);

        [OperationContract]
        List<ServerFileInfo> GetRemoteFileInfo(string RemoteLocation);

        [OperationContract]
        List<ServerDirectoryInfo> GetRemoteDirectoryInfo(string RemoteLocation);

        [OperationContract]
        void RemoveFile(string DirectoryName, string FileName);

        [OperationContract]
        void CreateFile(string DirectoryName, string FileName, string Contents , bool IsOverWrite);

        [OperationContract]
        string ReadFile(string DirectoryName, string FileName);

        [OperationContract]
        void CreateFolder(string ParentDirectoryName, string DirectoryName);

        [OperationContract]
        void DeleteFolder(string DirectoryName);

        [OperationContract]
        void RenameFolder(string ParentDirectoryName, string OldDirectoryName, string NewDirectoryName);

        [OperationContract]
        byte[] ReadFileByStream(string DirectoryName, string FileName);

        [OperationContract]
        void CreateFileByStream(string DirectoryName, string FileName, byte[] Contents, bool IsOverWrite);

        [OperationContract]
        void MoveFile(string SourceFileName, string TargetDirectory, string TargetFileName);

        [OperationContract]
        void CopyFile(string SourceFileName, string TargetDirectory, string TargetFileName, bool IsOverWrite);
    }
}
