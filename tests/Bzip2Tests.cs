/*
 * Checks BzipStream against the command-line bzip2 and bunzip2 programs in both directions. It
 * round-trips the in-memory Compress and Decompress and expects errors from a full device and from
 * damaged data. Both programs must be on the path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using WindowsControlLibrary.Bzip2;
using Xunit;

public class Bzip2Tests
{
	/// <summary>
	/// 5000 + 13 + 36 = 5049 ASCII bytes; the long run of 'x' is what lets the packed form come out
	/// shorter than the input.
	/// </summary>
	static readonly byte[] sample = Encoding.ASCII.GetBytes(new string('x', 5000) + "Mandant 4711 " + Guid.NewGuid());

	static void Run(string tool, string args)
	{
		using (Process p = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false }))
		{
			p.WaitForExit();
			Assert.Equal(0, p.ExitCode);
		}
	}

	[Fact]
	public void OpenWrite_IsReadBackByBunzip2()
	{
		string fn = Path.GetTempFileName() + ".bz2";
		using (BzipStream bz = BzipStream.OpenWrite(fn))
		{
			Assert.True(bz.CanWrite);
			bz.Write(sample, 0, sample.Length);
			// Closed here and again at the end of the block.
			bz.Close();
		}
		// GetTempFileName already created an empty file under the name without ".bz2", which is
		// why bunzip2 needs -f to overwrite it.
		Run("bunzip2", "-f " + fn);
		Assert.Equal(sample, File.ReadAllBytes(fn.Substring(0, fn.Length - 4)));

		// A full disk is reported.
		byte[] noise = new byte[1 << 20];
		new Random(1).NextBytes(noise);
		using (BzipStream bz = BzipStream.OpenWrite("/dev/full"))
			Assert.Throws<IOException>(() => bz.Write(noise, 0, noise.Length));
	}

	[Fact]
	public void OpenRead_ReadsFileOfBzip2()
	{
		string fn = Path.GetTempFileName();
		File.WriteAllBytes(fn, sample);
		Run("bzip2", "-f " + fn);
		MemoryStream ms = new MemoryStream();
		using (BzipStream bz = BzipStream.OpenRead(fn + ".bz2"))
		{
			Assert.True(bz.CanRead);
			byte[] buf = new byte[1000];
			int n;
			// With a 1000-byte buffer the 5049 bytes take several reads; a return of 0 marks the
			// end.
			while ((n = bz.Read(buf, 0, buf.Length)) > 0)
				ms.Write(buf, 0, n);
		}
		Assert.Equal(sample, ms.ToArray());
	}

	[Fact]
	public void CompressDecompress_RoundTripAndDamage()
	{
		byte[] packed = BzipStream.Compress(sample);
		Assert.Equal(0, BzipStream.GetLastError());
		Assert.True(packed.Length < sample.Length);
		// The output is many times larger than the input, so the buffer has to grow.
		Assert.Equal(sample, BzipStream.Decompress(packed));

		// Flipping bits in two middle bytes breaks the data, so Decompress is expected to give
		// null and leave a non-zero error code.
		packed[packed.Length / 2] ^= 0x55;
		packed[packed.Length / 2 + 1] ^= 0x55;
		Assert.Null(BzipStream.Decompress(packed));
		Assert.NotEqual(0, BzipStream.GetLastError());
	}
}
