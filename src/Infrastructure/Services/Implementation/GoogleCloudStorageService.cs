using System.Net;
using Google;
using Google.Cloud.Storage.V1;
using Infrastructure.Services.Contract;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Models;

namespace Infrastructure.Services.Implementation
{
    public class GoogleCloudStorageService(IOptions<AppSettingsDto> options) : IGoogleCloudStorageService
    {
        private readonly AppSettingsDto.GoogleCloudSettings settings = options.Value.GoogleCloud;

        private StorageClient Client() => string.IsNullOrEmpty(settings.BaseUri)
            ? StorageClient.Create()
            : new StorageClientBuilder { BaseUri = settings.BaseUri, UnauthenticatedAccess = true }.Build();

        private string PublicRoot => string.IsNullOrEmpty(settings.BaseUri)
            ? "https://storage.googleapis.com"
            : new Uri(settings.BaseUri).GetLeftPart(UriPartial.Authority);

        public async Task<StorageFile> UploadPublicFileAsync(IFormFile file, string path)
        {
            await using var stream = file.OpenReadStream();
            var uploaded = await Client().UploadObjectAsync(settings.BucketName, path, file.ContentType, stream,
                new UploadObjectOptions { PredefinedAcl = PredefinedObjectAcl.PublicRead });
            return new StorageFile { Url = $"{PublicRoot}/{settings.BucketName}/{Uri.EscapeDataString(uploaded.Name).Replace("%2F", "/")}" };
        }

        public async Task DeleteFileAsync(string fileUrl, bool throwIfMissing)
        {
            var prefix = $"{PublicRoot}/{settings.BucketName}/";
            if (!fileUrl.StartsWith(prefix)) return;
            try
            {
                await Client().DeleteObjectAsync(settings.BucketName, Uri.UnescapeDataString(fileUrl[prefix.Length..]));
            }
            catch (GoogleApiException e) when (e.HttpStatusCode == HttpStatusCode.NotFound && !throwIfMissing)
            {
            }
        }
    }
}
