/*
 * REST service over the separation device configuration manager that also manages the image files
 * in the images folder. Callers can list, fetch, upload, rename and delete them, and can get one
 * SHA-1 fingerprint of the whole set. Each name-based operation goes through ImagePath, which
 * accepts only bare file names.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;
using System.IO.Compression;
using Mint.Abstractions.Generic;
using Mint.Configuration;
using Mint.OpticalSystem;
using static System.IO.Path;
using System.Linq;
using System.Web;
using System.Threading;

namespace Mint.Services
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
	public class SeparationConfigurationRESTService : ConfigurationManagerRESTServiceBase<SeparationDevicesConfiguration>, ISeparationConfigurationSystemService, IConfigurationSystemService
	{
		/// <summary>
		/// Search patterns for Directory.GetFiles; a new list is built on each access.
		/// </summary>
		private List<string> AllowedExtensions => new List<string>
		{
			"*.png",
			"*.jpg",
			"*.bmp",
			"*.jpeg"
		};
		public SeparationConfigurationRESTService(ConfigurationManager<SeparationDevicesConfiguration> configurationManager) : base(configurationManager)
		{
		}

		public SeparationConfigurationRESTService() : base(null)
		{
		}

		/// <summary>
		/// The content type comes from the name's extension, and the whole file is buffered into
		/// memory before returning.
		/// </summary>
		Stream ISeparationConfigurationSystemService.GetImage(string name)
		{

			var path = ImagePath(name);
			if (!File.Exists(path))
			{
				throw RestFault.Create($"Image with name {name} not found.", HttpStatusCode.NotFound);
			}
			WebOperationContext.Current.OutgoingResponse.ContentType = MimeMapping.GetMimeMapping(name);
			return new MemoryStream(File.ReadAllBytes(path));
		}

		public List<string> GetImages()
		{
			// Names are grouped by pattern in list order and have no folder part, ready to pass
			// back to the other methods.
			return AllowedExtensions.SelectMany(x => Directory.GetFiles(ApplicationFolders.ImagesFolder, x)).ToList().Select(GetFileName).ToList();
		}

		public string UploadImage(Stream stream)
		{
			// The name is "newImage_" plus the first 8 GUID characters with no extension, so
			// GetImages does not list it until it is renamed with an allowed extension.
			var name = "newImage_" + Guid.NewGuid().ToString().Substring(0, 8);
			var path = Combine(ApplicationFolders.ImagesFolder, name);
			using (var memoryStream = new MemoryStream())
			{
				stream.CopyTo(memoryStream);
				var fileBytes = memoryStream.ToArray();
				File.WriteAllBytes(path, fileBytes);
			}
			Thread.Sleep(100);
			return name;
		}

		public void RenameImage(OldNameNewName names)
		{
			var path = ImagePath(names.OldName);
			if (!File.Exists(path))
			{
				throw RestFault.Create($"Image with name {names.OldName} not found.", HttpStatusCode.NotFound);
			}
			var newPath = ImagePath(names.NewName);
			// An existing file with the target name is deleted first, since File.Move throws when
			// the destination exists.
			if (File.Exists(newPath))
			{
				File.Delete(newPath);
			}
			File.Move(path, newPath);
		}

		public void DeleteImage(string name)
		{
			var path = ImagePath(name);
			if (!File.Exists(path))
			{
				throw RestFault.Create($"Image with name {name} not found.", HttpStatusCode.NotFound);
			}
			File.Delete(path);
		}

		public string GetImagesSHA()
		{
			var images = GetImages();
			// Per-file hex hashes are joined in listing order, so the result changes when any
			// listed file's content, the set of files or their order changes.
			var hashes = string.Join("", images.Select(x => CalculateHashForFile(Combine(ApplicationFolders.ImagesFolder, x))));
			using (SHA1CryptoServiceProvider hasher = new SHA1CryptoServiceProvider())
			{
				// Hyphens are removed, leaving 40 uppercase hex characters.
				return BitConverter.ToString(hasher.ComputeHash(hashes.ToStream())).Replace("-", "");
			}
		}

		private static string ImagePath(string name)
		{
			// A name with a directory part, such as "a/b.png" (file name "b.png"), is rejected
			// with 400.
			if (GetFileName(name) != name)
			{
				throw RestFault.Create($"Invalid image name {name}.", HttpStatusCode.BadRequest);
			}
			return Combine(ApplicationFolders.ImagesFolder, name);
		}

		private string CalculateHashForFile(string file)
		{
			using (SHA1CryptoServiceProvider hasher = new SHA1CryptoServiceProvider())
			{
				return BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
			}
		}
	}
}
