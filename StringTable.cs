/*
 * Decompresses a Brotli manifest resource, whose name comes from XOR-transforming a fixed
 * character array, into a dictionary of strings keyed by derived integers, built once and read by
 * GetString.
 */
using System.Reflection;

internal sealed class StringTable
{
	public static string GetString(int id)
	{
		return ResourceTable.Instance.Lookup(id);
	}

	public static string DecryptString(int key)
	{
		char[] chars = "\u001B\u0018\u001F1".ToCharArray();
		int index = chars.Length;
		while (--index >= 0)
		{
			chars[index] = (char)(chars[index] ^ 126 ^ key);
		}
		return new string(chars);
	}

	private sealed class ResourceTable
	{
		/// <summary>
		/// Declared before Instance because static initializers run in textual order, and the
		/// constructor needs this delegate.
		/// </summary>
		private static readonly StringDecryptor s_decryptor = DecryptString;

		public static readonly ResourceTable Instance = new ResourceTable();

		private System.Collections.Generic.Dictionary<int, string> m_strings;

		public string Lookup(int id)
		{
			// An unknown id throws KeyNotFoundException.
			return m_strings[id];
		}

		private ResourceTable()
		{
			using System.IO.Stream input = LowLevel.RevealStreamFrom(typeof(ResourceTable).Assembly.GetManifestResourceStream(s_decryptor(1)));
			using System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(input);
			long length = input.Length;
			m_strings = new System.Collections.Generic.Dictionary<int, string>();
			while (input.Position < length)
			{
				// The key is the string's offset in the decompressed stream plus 42, XORed with
				// 14899, so offset 0 gives 14873.
				m_strings.Add(((int)input.Position + 42) ^ 14899, binaryReader.ReadString());
			}
		}
	}

	private delegate string StringDecryptor(int key);
}

internal sealed class LowLevel
{
	internal static System.IO.Stream RevealStreamFrom(System.IO.Stream stream)
	{
		// Disposing the result also closes the resource stream.
		return new System.IO.Compression.BrotliStream(stream, System.IO.Compression.CompressionMode.Decompress, leaveOpen: false);
	}
}
