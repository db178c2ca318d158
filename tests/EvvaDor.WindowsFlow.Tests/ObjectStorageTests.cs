/*
 * Creates a bucket with plain HTTP PUTs to the object store, then drives MinioAPI downloads into a
 * temp destination and checks where each object lands under roboty/<account>/robot_<processId>.
 * The second test expects extracting a zip that does not exist to throw FileNotFoundException.
 */
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;
using EvvaDor.WindowsFlow.ClassLibrary.MinIO;

namespace EvvaDor.WindowsFlow.Tests;

/// <summary>The service's download of a task's sources and input files (MinioAPI) from moto.</summary>
public class ObjectStorageTests
{
    [Fact]
    public async Task Sources_keep_their_folders_from_a_prefix_or_a_whole_bucket_and_inputs_come_from_a_backslashed_source()
    {
        // A random eight-character hex suffix gives each run its own bucket.
        var bucket = "src-" + Guid.NewGuid().ToString("N")[..8];
        using (var http = new HttpClient())
        {
            // A PUT on the bucket URL creates it, and a PUT on bucket/key stores the key's own
            // name as content, so each downloaded file can be matched back to its object by
            // reading it.
            Assert.True((await http.PutAsync($"{Robot.ObjectStorage}/{bucket}", null)).IsSuccessStatusCode);
            foreach (var key in new[] { "exec/evvador.yaml", "exec/config/config", "other/x.txt" })
                Assert.True((await http.PutAsync($"{Robot.ObjectStorage}/{bucket}/{key}", new StringContent(key))).IsSuccessStatusCode);
        }
        var destination = TempFolder.Create();
        var minio = new MinioAPI(destination, null!, new ObjectStorage
        {
            BaseUrl = Robot.ObjectStorage, Login = CryptoUtils.Cypher("key"), Password = CryptoUtils.Cypher("secret"),
        });
        string Downloaded(string processId, string file) => Path.Combine(destination, "roboty", "robot1", "robot_" + processId, file);

        // With a '/bucket/exec' source, only keys under exec are fetched and the prefix is
        // dropped, so exec/config/config lands as config/config. With a bare bucket name, every
        // key keeps its full path.
        await minio.DownloadFiles("1", $"/{bucket}/exec", destination, "robot1");
        await minio.DownloadFiles("2", bucket, destination, "robot1");
        // The source uses backslashes, including a leading one. The assertions expect it to
        // resolve to the same object as a slash path, stored at the Target path.
        await minio.DownloadRequestedData("1", [new RequestedData { Source = $"\\{bucket}\\other\\x.txt", Target = "input/x.txt" }], destination, "robot1");

        Assert.Equal("exec/evvador.yaml", File.ReadAllText(Downloaded("1", "evvador.yaml")));
        Assert.Equal("exec/config/config", File.ReadAllText(Downloaded("1", "config/config")));
        Assert.False(File.Exists(Downloaded("1", "other/x.txt")));
        Assert.True(File.Exists(Downloaded("2", "exec/config/config")) && File.Exists(Downloaded("2", "other/x.txt")));
        Assert.Equal("other/x.txt", File.ReadAllText(Downloaded("1", "input/x.txt")));
    }

    [Fact]
    public async Task An_archive_that_cannot_be_extracted_fails_the_extraction()
    {
        await Assert.ThrowsAsync<FileNotFoundException>(() => ZipUtils.ExtractZipFile(Path.Combine(TempFolder.Create(), "robot.zip")));
    }
}
