/*
 * Drives the IFileTransfer service over a basic HTTP channel, each test instance working under its
 * own random top-level folder so tests do not see each other's files. Tests cover streamed upload
 * and download, text and byte file creation with and without overwrite, copy, move, folder
 * creation, renaming, listing and deletion, and expect every failed operation to reach the client
 * as a FaultException.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Service;
using Xunit;

public class FileTranferTests : IDisposable
{
    readonly ChannelFactory<IFileTransfer> factory = new ChannelFactory<IFileTransfer>(
        new BasicHttpBinding { MaxReceivedMessageSize = 10000000 }, StartTests.Host + "FileTranfer");
    readonly IFileTransfer service;
    /// <summary>
    /// "t" plus a GUID without dashes; xUnit makes one instance per test, so each test gets a new
    /// folder.
    /// </summary>
    readonly string root = "t" + Guid.NewGuid().ToString("N");

    public FileTranferTests()
    {
        service = factory.CreateChannel();
    }

    public void Dispose()
    {
        factory.Close();
    }

    /// <summary>
    /// The reply stream is copied into memory so the whole file can be compared byte for byte.
    /// </summary>
    byte[] Download(string path)
    {
        var stream = new MemoryStream();
        service.DownloadFile(new DownloadRequest { FileName = path }).FileByteStream.CopyTo(stream);
        return stream.ToArray();
    }

    [Fact]
    public void UploadedFilesDownloadAndAreListed()
    {
        // The first file holds 200000 bytes cycling 0 to 255, so a truncated or reordered stream
        // would fail the comparison.
        byte[] first = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray(), second = Encoding.UTF8.GetBytes("두번째");
        service.UploadFile(new RemoteFileInfo { DirectoryName = root, FileName = "1.bin", FileByteStream = new MemoryStream(first) });
        service.UploadFile(new RemoteFileInfo { DirectoryName = root, FileName = "2.txt", FileByteStream = new MemoryStream(second) });

        Assert.Equal(first, Download(root + "/1.bin"));
        Assert.Equal(second, Download(root + "/2.txt"));
        // Listed names may include a path, so only the text after the last '/' is compared; the
        // names are expected in this order.
        Assert.Equal(new[] { "1.bin", "2.txt" }, service.GetRemoteFileInfo(root).Select(f => f.FileName.Substring(f.FileName.LastIndexOf('/') + 1)));
    }

    [Fact]
    public void CreateFileKeepsTheFileUnlessOverwriting()
    {
        service.CreateFile(root, "a.txt", "처음", false);
        // Without overwrite a second create must fail and leave the first content untouched.
        Assert.Throws<FaultException>(() => service.CreateFile(root, "a.txt", "다음", false));
        Assert.Equal("처음", service.ReadFile(root, "a.txt"));
        service.CreateFile(root, "a.txt", "다음", true);
        Assert.Equal("다음", service.ReadFile(root, "a.txt"));

        service.RemoveFile(root, "a.txt");
        // Once removed, reading the file is a fault rather than an empty result.
        Assert.Throws<FaultException>(() => service.ReadFile(root, "a.txt"));
    }

    [Fact]
    public void CreateFileByStreamAndReadFileByStreamKeepTheBytes()
    {
        byte[] bytes = { 0, 1, 2, 255 };
        service.CreateFileByStream(root, "b.bin", bytes, false);
        Assert.Throws<FaultException>(() => service.CreateFileByStream(root, "b.bin", new byte[] { 9 }, false));
        Assert.Equal(bytes, service.ReadFileByStream(root, "b.bin"));
    }

    [Fact]
    public void CopyFileAndMoveFileLandAtTheTarget()
    {
        service.CreateFile(root, "a.txt", "내용", false);
        // The target folder does not exist yet, so the copy is expected to create it; repeating it
        // without overwrite fails.
        service.CopyFile(root + "/a.txt", root + "/copy", "b.txt", false);
        Assert.Throws<FaultException>(() => service.CopyFile(root + "/a.txt", root + "/copy", "b.txt", false));
        service.MoveFile(root + "/a.txt", root + "/moved", "c.txt");

        Assert.Equal("내용", service.ReadFile(root + "/copy", "b.txt"));
        Assert.Equal("내용", service.ReadFile(root + "/moved", "c.txt"));
        Assert.Throws<FaultException>(() => service.ReadFile(root, "a.txt"));
    }

    [Fact]
    public void FoldersAreCreatedRenamedAndDeleted()
    {
        service.CreateFolder(root, "empty");
        // Writing into "old" creates that folder, which is then renamed with its content.
        service.CreateFile(root + "/old", "a.txt", "내용", false);
        service.RenameFolder(root, "old", "new");

        var folders = service.GetRemoteDirectoryInfo(root);
        // Folders are expected in name order, with DirPathName built by joining root and name with
        // '/'.
        Assert.Equal(new[] { "empty", "new" }, folders.Select(d => d.DirName));
        Assert.Equal(root + "/new", folders[1].DirPathName);
        Assert.Equal("내용", service.ReadFile(root + "/new", "a.txt"));

        service.DeleteFolder(root);
        // After the whole folder is deleted, listing it gives an empty result rather than a fault.
        Assert.Empty(service.GetRemoteFileInfo(root));
    }

    [Fact]
    public void DownloadOfAMissingFileIsAFault()
    {
        Assert.Equal("File not found", Assert.Throws<FaultException>(() => service.DownloadFile(new DownloadRequest { FileName = root + "/none" })).Message);
    }
}
