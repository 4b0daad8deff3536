using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace PowerScanner.FileChunk
{
	/// <summary>
	/// Keeps JSON data inside a PNG image as an ancillary chunk of the given four-letter type, so
	/// the plot file carries the data it shows. Viewers skip such chunks.
	/// </summary>
	public static class FileChunkHelper
	{
		private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

		/// <summary>
		/// Stores the object as JSON in a chunk before IEND, replacing an earlier chunk of the
		/// same type.
		/// </summary>
		public static void AddSerializedChunkToFile(string file, object data, string chunkName)
		{
			var chunks = ReadChunks(File.ReadAllBytes(file)).Where(c => c.Item1 != chunkName).ToList();
			var end = chunks.FindIndex(c => c.Item1 == "IEND");
			chunks.Insert(end, Tuple.Create(chunkName, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data))));
			using (var output = new MemoryStream())
			{
				output.Write(PngSignature, 0, PngSignature.Length);
				foreach (var chunk in chunks)
				{
					WriteChunk(output, chunk.Item1, chunk.Item2);
				}
				File.WriteAllBytes(file, output.ToArray());
			}
		}

		/// <summary>
		/// The object stored in the chunk, or default(T) when the file, the chunk or its JSON
		/// can't be read.
		/// </summary>
		public static T TryDeserializeChunkFromFile<T>(string file, string chunkName)
		{
			try
			{
				var chunk = ReadChunks(File.ReadAllBytes(file)).FirstOrDefault(c => c.Item1 == chunkName);
				return chunk == null ? default(T) : JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(chunk.Item2));
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "Could not read chunk {Chunk} from {File}", chunkName, file);
				return default(T);
			}
		}

		private static List<Tuple<string, byte[]>> ReadChunks(byte[] png)
		{
			if (png.Length < PngSignature.Length || !png.Take(PngSignature.Length).SequenceEqual(PngSignature))
			{
				throw new InvalidDataException("Not a PNG file.");
			}
			var chunks = new List<Tuple<string, byte[]>>();
			var position = PngSignature.Length;
			while (position + 12 <= png.Length)
			{
				var length = (png[position] << 24) | (png[position + 1] << 16) | (png[position + 2] << 8) | png[position + 3];
				var type = Encoding.ASCII.GetString(png, position + 4, 4);
				var data = new byte[length];
				Array.Copy(png, position + 8, data, 0, length);
				chunks.Add(Tuple.Create(type, data));
				position += 12 + length;
				if (type == "IEND")
				{
					break;
				}
			}
			return chunks;
		}

		private static void WriteChunk(Stream output, string type, byte[] data)
		{
			var typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
			WriteBigEndian(output, (uint)data.Length);
			output.Write(typeAndData, 0, typeAndData.Length);
			WriteBigEndian(output, Crc32(typeAndData));
		}

		private static void WriteBigEndian(Stream output, uint value)
		{
			output.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
		}

		/// <summary>
		/// The CRC-32 that PNG chunks carry (polynomial 0xEDB88320).
		/// </summary>
		private static uint Crc32(byte[] bytes)
		{
			var crc = 0xFFFFFFFFu;
			foreach (var b in bytes)
			{
				crc ^= b;
				for (var k = 0; k < 8; k++)
				{
					crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
				}
			}
			return crc ^ 0xFFFFFFFFu;
		}
	}
}
