using TalvaRel;
using Xunit;

namespace xMYCep.Tests
{
    /// <summary>
    /// Shares one ServiceFixture with the other classes of this collection instead of starting its
    /// own processes.
    /// </summary>
    [Collection("Service")]
    public class BlobUploaderTests
    {
        private readonly ServiceFixture service;

        public BlobUploaderTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task UploadDownloadAndDelete_ThroughTheGatewaysBlobFunction()
        {
            var function = $"https://localhost:{service.GatewayPort}/api/Blob";
            var file = Path.Combine(service.Folder, "upload.bin");
            // Sixteen random bytes, so each run uploads different content.
            var bytes = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(file, bytes);

            var id = await BlobUploader.UploadFileToAzureFunctionAsync(file, function);
            Assert.NotNull(id);
            var copy = Path.Combine(service.Folder, "download.bin");
            Assert.Equal(copy, await BlobUploader.DownloadFileFromAzureFunctionAsync(id, copy, function));
            Assert.Equal(bytes, File.ReadAllBytes(copy));

            await BlobUploader.DeleteFileFromAzureFunctionAsync(id, function);
            await Assert.ThrowsAnyAsync<Exception>(() => BlobUploader.DownloadFileFromAzureFunctionAsync(id, copy, function));
            await Assert.ThrowsAsync<FileNotFoundException>(() => BlobUploader.UploadFileToAzureFunctionAsync(Path.Combine(service.Folder, "missing.bin"), function));
        }
    }
}
