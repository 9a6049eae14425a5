/*
 * What the tests share: cards made in memory as a formatted card is laid out (a partition table
 * with one 0x2E entry from sector 2048, slice 0 marked with its slice count and an empty
 * directory), a temporary folder for image files, and the check that a refusal carries its text.
 * Idioma.Actual is process-wide, so the tests do not run in parallel.
 */
using System;
using System.IO;
using System.Text;
using CpmSd;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Tarjetas {
	static Tarjetas() { Idioma.Actual = "en"; }

	/// <summary>Una tarjeta de <paramref name="slices"/> slices y <paramref name="sobra"/> sectores más detrás.</summary>
	public static byte[] Nueva(int slices, int sobra = 0) {
		var d = new byte[(2048 + slices * 16384L + sobra) * 512];
		d[450] = 0x2E;
		BitConverter.GetBytes(2048u).CopyTo(d, 454);
		BitConverter.GetBytes((uint)slices * 16384).CopyTo(d, 458);
		d[510] = 0x55; d[511] = 0xAA;
		BitConverter.GetBytes((ushort)slices).CopyTo(d, 2048 * 512 + 28);
		Encoding.ASCII.GetBytes("CPMSLICESYSTEM").CopyTo(d, 2048 * 512 + 480);
		Slice.DirectorioVacio("SYSTEM", DateTime.Now).CopyTo(d, 2080 * 512);
		return d;
	}

	public static Tarjeta Abrir(byte[] d) { return new Tarjeta(new MemoryStream(d), d.Length / 512, "memoria"); }

	/// <summary>Bytes al azar que no acaban en CTRL-Z.</summary>
	public static byte[] Datos(int n, int semilla = 1) {
		var b = new byte[n];
		new Random(semilla).NextBytes(b);
		if (n > 0) b[n - 1] = 1;
		return b;
	}

	public static byte[] Trozo(byte[] d, long desde, long cuantos) {
		var r = new byte[cuantos];
		Array.Copy(d, desde, r, 0, cuantos);
		return r;
	}

	public static void Rechaza(string texto, Action hacer, params object[] args) {
		Assert.EndsWith(string.Format(texto, args), Assert.Throws<ErrorCpm>(hacer).Message);
	}
}

/// <summary>Una carpeta temporal por prueba, para las imágenes.</summary>
public abstract class ConArchivos : IDisposable {
	readonly string carpeta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
	protected string Ruta(string nombre) { return Path.Combine(carpeta, nombre); }
	public void Dispose() { Directory.Delete(carpeta, true); }
}
