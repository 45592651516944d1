/*
 * Wraps SharpZipLib gzip streams to compress a byte array at the fastest level and to inflate one
 * starting at a given offset, plus a hex dump for logging.
 */
using UnityEngine;

public class GzipUtil {
	public static byte[] Compress(byte[] inData) {
		System.IO.MemoryStream ms = new System.IO.MemoryStream();
		using (ICSharpCode.SharpZipLib.GZip.GZipOutputStream gzip = new ICSharpCode.SharpZipLib.GZip.GZipOutputStream(ms)) {
			gzip.SetLevel(1);
			gzip.Write(inData, 0, inData.Length);
			gzip.Finish();
		}

		// MemoryStream.ToArray still works after disposal, so the compressed bytes are read
		// afterwards.
		ms.Dispose();

		return ms.ToArray ();
	}
	public static byte[] Decompress(byte[] inData, long offset = 0) {
		int totalSize = 1024;
		int cursor = 0;
		byte[] buffer = new byte[totalSize];
		using (System.IO.MemoryStream ms = new System.IO.MemoryStream (inData)) {
			ms.Seek(offset, System.IO.SeekOrigin.Begin);
			using (ICSharpCode.SharpZipLib.GZip.GZipInputStream gzip = new ICSharpCode.SharpZipLib.GZip.GZipInputStream (ms)) {
				// The buffer doubles whenever a read fills it, and a read that leaves space ends
				// the loop with a trim. For example, 1500 bytes fill 1024, grow to 2048, then trim
				// to 1500.
				while (true) {
					int size = gzip.Read (buffer, cursor, totalSize - cursor);
					cursor += size;
					if (cursor < totalSize) {
						System.Array.Resize<byte>(ref buffer, cursor);
						break;
					} else {
						totalSize *= 2;
						Debug.Log("  Still going. Resizing buffer to " + totalSize);
						System.Array.Resize<byte>(ref buffer, totalSize);
					}
				}
			}
		}
		return buffer;
	}
	public static void DumpHex(byte[] b) {
		for (int i = 0; i < b.Length; i+=16) {
			// Each logged line shows a four-digit hex offset followed by up to 16 bytes.
			string hex = "0x" + i.ToString("X4") + ": ";
			for (int j = 0; j < 16; j++) {
				if (b.Length > i + j) {
					hex += b[i + j].ToString("X2") + "  ";
				}
			}
			Debug.Log(hex);
		}
	}
}
