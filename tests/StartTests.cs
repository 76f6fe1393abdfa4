using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using Service;
using Xunit;

public class StartTests
{
    public const string Host = "http://127.0.0.1:8080/";

    [Fact]
    public void BothRoutesAnswerWithTheirServiceDescription()
    {
        using (var http = new HttpClient())
        {
            string files = http.GetStringAsync(Host + "FileTranfer?wsdl").Result;
            Assert.Contains("UploadFile", files);
            Assert.Contains("RenameFolder", files);
            string dz = http.GetStringAsync(Host + "DZService1?wsdl").Result;
            Assert.Contains("SelectDataCompression", dz);
            Assert.Contains("SaveDataOutTrace", dz);
        }
    }

    [Fact]
    public void DecompressGivesTheTextBack()
    {
        string text = "압축 해제 test";
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        var ms = new MemoryStream();
        ms.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
        using (var zip = new GZipStream(ms, CompressionMode.Compress, true)) zip.Write(bytes, 0, bytes.Length);

        Assert.Equal(text, new DZService().Decompress(Convert.ToBase64String(ms.ToArray())));
    }
}
