/*
 * Holds the base address that all test classes connect to, checks that both routes serve a WSDL
 * naming their operations, and checks that Decompress undoes a length-prefixed GZip encoding.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Service;
using Xunit;

public class StartTests
{
    /// <summary>
    /// The service host must be listening at this address before any test runs.
    /// </summary>
    public const string Host = "http://127.0.0.1:8080/";

    [Fact]
    public async Task BothRoutesAnswerWithTheirServiceDescription()
    {
        using (var http = new HttpClient())
        {
            // Operation names in each document show the right contract is served on each route.
            string files = await http.GetStringAsync(Host + "FileTranfer?wsdl");
            Assert.Contains("UploadFile", files);
            Assert.Contains("RenameFolder", files);
            string dz = await http.GetStringAsync(Host + "DZService1?wsdl");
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
        // The input is a 4-byte length prefix, in BitConverter's byte order, followed by the GZip
        // data.
        ms.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
        // leaveOpen keeps ms usable after disposing the GZip stream, which writes its final bytes.
        using (var zip = new GZipStream(ms, CompressionMode.Compress, true)) zip.Write(bytes, 0, bytes.Length);

        Assert.Equal(text, new DZService().Decompress(Convert.ToBase64String(ms.ToArray())));
    }
}
