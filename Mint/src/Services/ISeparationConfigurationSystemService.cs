/*
 * Adds image storage operations to those inherited from IConfigurationSystemService: list,
 * download, upload, rename and delete images by name. It also returns a value from
 * /ImagesConfigurationGUID that stays the same while the image set is unchanged. Clients can
 * compare that value with a cached copy and fetch the list again only when it differs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [System.ServiceModel.ServiceContract]
    public interface ISeparationConfigurationSystemService : IConfigurationSystemService
    {
        #region Images
        /// <summary>
        /// Returning a Stream makes WCF send the image bytes raw instead of serialising them. The
        /// {name} path segment binds to the name argument.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/Images/{name}")]
        [System.ComponentModel.Description("Downloads image with specified name.")]

        Stream GetImage(string name);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/Images")]
        [System.ComponentModel.Description("Gets list of all available images.")]

        List<string> GetImages();

        /// <summary>
        /// A Stream parameter receives the whole raw PUT body, so no other body argument can
        /// accompany it.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/Image", Method = "PUT")]
        [System.ComponentModel.Description("Uploads new image, which can be used later on in separation configuration.")]
        string UploadImage(Stream stream);


        /// <summary>
        /// The old and new names travel together in one OldNameNewName body object rather than in
        /// the path.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/RenameImage", Method = "POST")]
        [System.ComponentModel.Description("Rename image.")]
        void RenameImage(OldNameNewName names);

        /// <summary>
        /// The image name comes from the {name} path segment, and the DELETE carries no body.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/Image/{name}", Method = "DELETE")]
        [System.ComponentModel.Description("Delete image.")]
        void DeleteImage(string name);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/ImagesConfigurationGUID")]
        [System.ComponentModel.Description("Returns the same value as long as available images do not change.")]
        string GetImagesSHA();
        #endregion
    }
}
