// Stand-in for Microsoft.WindowsAzure.StorageClient 1.x (not served), written from Program.cs's
// calls: only the members that Program.cs uses, each handing on to Azure.Storage.Blobs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public class StorageCredentialsAccountAndKey
    {
        public StorageCredentialsAccountAndKey(string accountName, string key)
        {
            Credential = new StorageSharedKeyCredential(accountName, key);
        }

        internal StorageSharedKeyCredential Credential { get; private set; }
    }

    public class CloudStorageAccount
    {
        readonly Uri blobEndpoint;
        readonly StorageSharedKeyCredential credential;

        public CloudStorageAccount(StorageCredentialsAccountAndKey credentials, bool useHttps)
        {
            credential = credentials.Credential;
            blobEndpoint = new Uri(string.Format("{0}://{1}.blob.core.windows.net", useHttps ? "https" : "http", credential.AccountName));
        }

        public CloudBlobClient CreateCloudBlobClient()
        {
            return new CloudBlobClient(blobEndpoint, credential);
        }
    }
}

namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudBlobClient
    {
        readonly Uri baseUri;
        readonly StorageSharedKeyCredential credential;

        internal CloudBlobClient(Uri baseUri, StorageSharedKeyCredential credential)
        {
            this.baseUri = baseUri;
            this.credential = credential;
        }

        public CloudBlobContainer GetContainerReference(string containerAddress)
        {
            return new CloudBlobContainer(new BlobContainerClient(new Uri(baseUri, containerAddress), credential));
        }

        // An absolute address is used as given, a relative one below the account's endpoint.
        public CloudPageBlob GetPageBlobReference(string blobAddress)
        {
            return new CloudPageBlob(new PageBlobClient(new Uri(baseUri, blobAddress), credential));
        }

        public CloudBlobDirectory GetBlobDirectoryReference(string relativeAddress)
        {
            // Only the container named by the first segment is kept and the rest of the address is
            // dropped, whereas the library's directory also keeps its prefix.
            return new CloudBlobDirectory(GetContainerReference(relativeAddress.Split('/')[0]));
        }
    }

    public class CloudBlobContainer
    {
        readonly BlobContainerClient client;

        internal CloudBlobContainer(BlobContainerClient client)
        {
            this.client = client;
        }

        public bool CreateIfNotExist()
        {
            return client.CreateIfNotExists() != null;
        }

        public void SetPermissions(BlobContainerPermissions permissions)
        {
            // Off is 0, as PublicAccessType.None is.
            client.SetAccessPolicy((PublicAccessType)permissions.PublicAccess);
        }

        /// <summary>
        /// UseFlatBlobListing is never read: the listing is always flat, with every blob in the
        /// container, whereas the library without that flag returns directories for names
        /// containing a slash.
        /// </summary>
        public IEnumerable<IListBlobItem> ListBlobs(BlobRequestOptions options)
        {
            var traits = options.BlobListingDetails == BlobListingDetails.Metadata ? BlobTraits.Metadata : BlobTraits.None;
            return client.GetBlobs(new GetBlobsOptions { Traits = traits }).Select(item => new CloudBlob(client.GetBlobClient(item.Name), item.Properties.ContentLength ?? 0));
        }
    }

    public class CloudBlobDirectory
    {
        internal CloudBlobDirectory(CloudBlobContainer container)
        {
            Container = container;
        }

        public CloudBlobContainer Container { get; private set; }
    }

    public interface IListBlobItem
    {
    }

    public class CloudBlob : IListBlobItem
    {
        internal CloudBlob(BlobBaseClient client, long length)
        {
            Client = client;
            Properties = new BlobProperties { Length = length };
        }

        internal BlobBaseClient Client { get; private set; }
        public Uri Uri { get { return Client.Uri; } }
        public BlobProperties Properties { get; private set; }
    }

    public class CloudPageBlob : CloudBlob
    {
        internal CloudPageBlob(PageBlobClient client) : base(client, 0)
        {
        }

        PageBlobClient PageClient { get { return (PageBlobClient)Client; } }

        public void Create(long size)
        {
            PageClient.Create(size, new PageBlobCreateOptions { HttpHeaders = new BlobHttpHeaders { ContentType = Properties.ContentType } });
        }

        // Writes the stream from its position, at startOffset in the blob.
        public void WritePages(Stream pageData, long startOffset)
        {
            PageClient.UploadPages(pageData, startOffset);
        }
    }

    public class BlobProperties
    {
        public string ContentType { get; set; }
        public long Length { get; internal set; }
    }

    public class BlobContainerPermissions
    {
        public BlobContainerPublicAccessType PublicAccess { get; set; }
    }

    public enum BlobContainerPublicAccessType
    {
        Off
    }

    public class BlobRequestOptions
    {
        public bool UseFlatBlobListing { get; set; }
        public BlobListingDetails BlobListingDetails { get; set; }
    }

    public enum BlobListingDetails
    {
        None,
        Metadata
    }
}
