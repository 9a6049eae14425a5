/*
 * Tests of Tarjeta: opening a card, slice labels, preparing and naming slices, and moving whole
 * cards and single slices to and from files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CpmSd;
using Xunit;
using static Tarjetas;

public class TarjetaTests : ConArchivos {
	/// <summary>
	/// A slice is 16384 sectors of 512 bytes, 8 MB.
	/// </summary>
	const long SLICE = 16384 * 512;

	[Fact]
	public void AbreUnaTarjetaYCuentaLosSlicesQueCaben() {
		var t = Abrir(Nueva(3));
		Assert.Equal(3, t.Slices);
		// Slices counts the slices that fit on the medium; Declarados is the count stored in slice
		// 0.
		Assert.Equal(3, t.Declarados);
		// El medio corto: declara 3 y solo caben 2.
		t = Abrir(Trozo(Nueva(3), 0, (2048 + 2 * 16384) * 512));
		Assert.Equal(2, t.Slices);
		Assert.Equal(3, t.Declarados);
	}

	[Fact]
	public void RechazaLoQueNoEsUnaTarjeta() {
		// Breaks the 0x55 0xAA signature that ends sector 0.
		var d = Nueva(1); d[511] = 0;
		Rechaza("it has no partition table.", () => Abrir(d));
		// Raises the low byte of the little-endian start sector, so the partition starts at 2049
		// instead of 2048 and the card is refused.
		d = Nueva(1); d[454] = 1;
		Rechaza("there is no hd1k partition.", () => Abrir(d));
		// Clears the first byte of slice 0's label.
		d = Nueva(1); d[2048 * 512 + 480] = 0;
		Rechaza("slice 0 is not prepared.", () => Abrir(d));
		// 4096 sectors are fewer than the 2048 + 16384 the table declares.
		Rechaza("The card is smaller than its partition table says.", () => Abrir(Trozo(Nueva(1), 0, 4096 * 512)));
	}

	[Fact]
	public void EtiquetaDiceSiEstaPreparadoYSuNombre() {
		var t = Abrir(Nueva(2));
		bool p; string n;
		t.Etiqueta(0, out p, out n);
		Assert.True(p); Assert.Equal("SYSTEM", n);
		t.Etiqueta(1, out p, out n);
		// An unprepared slice reports an empty name.
		Assert.False(p); Assert.Equal("", n);
	}

	[Fact]
	public void PrepararDejaElSliceVacioConSuEtiqueta() {
		var d = Nueva(3);
		var t = Abrir(d);
		t.Preparar(1, "datos");
		t.AbrirSlice(1).Anadir(0, "A.TXT", Datos(5000), false);
		// Preparing a slice that is already prepared empties it again.
		t.Preparar(1, "otro");
		var s = t.AbrirSlice(1);
		Assert.Empty(s.Archivos);
		Assert.Equal(2036, s.BloquesLibres);
		Assert.Equal(767, s.EntradasLibres);
		bool p; string n;
		t.Etiqueta(1, out p, out n);
		Assert.Equal("OTRO", n);
		// Slice 1's directory, 32 sectors into the slice and 32768 bytes long, is compared with a
		// fresh directory of the same label.
		byte[] vacio = Slice.DirectorioVacio("OTRO", DateTime.Now), dir = Trozo(d, (2048 + 16384 + 32) * 512, 32768);
		// Bytes 24 to 31 are left out, because the two directories were made at different moments
		// and only the time passed to DirectorioVacio differs.
		Assert.Equal(vacio.Take(24).Concat(vacio.Skip(32)), dir.Take(24).Concat(dir.Skip(32)));

		Rechaza("Slice 0 holds the system: it cannot be prepared.", () => t.Preparar(0, "X"));
		Rechaza("That slice does not exist.", () => t.Preparar(3, "X"));
		// Slice names are checked like file names: space is refused, and at most 16 characters are
		// allowed.
		Rechaza("The character ' ' cannot be used in a slice name.", () => t.Preparar(2, "MI DISCO"));
		Rechaza("A slice name has up to 16 characters.", () => t.Preparar(2, new string('A', 17)));
	}

	[Fact]
	public void NombrarSliceCambiaLaEtiquetaYConservaLosArchivos() {
		var t = Abrir(Nueva(3));
		t.Preparar(1, "uno");
		t.AbrirSlice(1).Anadir(0, "A.TXT", Datos(100), false);
		// Only the label changes; the files stay.
		t.NombrarSlice(1, "nuevo");
		bool p; string n;
		t.Etiqueta(1, out p, out n);
		Assert.Equal("NUEVO", n);
		Assert.NotNull(t.AbrirSlice(1).Buscar(0, "A.TXT"));
		Rechaza("That slice is not prepared.", () => t.NombrarSlice(2, "X"));
	}

	[Fact]
	public void GuardaLaTarjetaHastaSuUltimoSlice() {
		// The card has 1000 spare sectors after its last slice.
		var d = Nueva(2, 1000);
		var t = Abrir(d);
		t.Preparar(1, "uno");
		t.AbrirSlice(1).Anadir(0, "A.TXT", Datos(70000), false);
		var avance = new List<int>();
		string r = Ruta("card.img");
		t.GuardarImagen(r, avance.Add);
		byte[] f = File.ReadAllBytes(r);
		// The image ends with the last slice, so the spare sectors are not saved.
		Assert.Equal(Trozo(d, 0, (2048 + 2 * 16384) * 512), f);
		Assert.Equal(0, avance.First());
		// Progress comes in percent, from 0, and the last report falls between 50 and 99.
		Assert.InRange(avance.Last(), 50, 99);
		// The temporary .tmp file is gone once the image is saved.
		Assert.False(File.Exists(r + ".tmp"));

		using (var fs = new FileStream(r, FileMode.Open, FileAccess.ReadWrite)) {
			var abierta = new Tarjeta(fs, fs.Length / 512, r);
			// Saving over the very file the card is read from is refused.
			Rechaza("That file is the image that is open.", () => abierta.GuardarImagen(r, avance.Add));
		}
	}

	[Fact]
	public void ExportaUnSlicePreparado() {
		var d = Nueva(3);
		var t = Abrir(d);
		t.Preparar(1, "uno");
		t.AbrirSlice(1).Anadir(0, "A.TXT", Datos(9000), false);
		string r = Ruta("slice.img");
		t.ExportarSlice(1, r, x => { });
		// The export is the 8 MB of slice 1, byte for byte.
		Assert.Equal(Trozo(d, (2048 + 16384) * 512, SLICE), File.ReadAllBytes(r));
		Rechaza("That slice is not prepared.", () => t.ExportarSlice(2, Ruta("otro.img"), x => { }));
	}

	[Fact]
	public void CuentaLosSlicesDeUnaImagenYRechazaUnaCortada() {
		string r = Ruta("card.img"), corta = Ruta("corta.img");
		File.WriteAllBytes(r, Nueva(2));
		// SlicesDeImagen reads the slice count, and it refuses an image cut after slice 0 of 2.
		Assert.Equal(2, Tarjeta.SlicesDeImagen(r));
		File.WriteAllBytes(corta, Trozo(Nueva(2), 0, (2048 + 16384) * 512));
		Rechaza("The image is smaller than it says: it is not complete.", () => Tarjeta.SlicesDeImagen(corta));
	}

	[Fact]
	public void RestauraLaTarjetaDesdeUnaImagen() {
		var a = Abrir(Nueva(2));
		a.Preparar(1, "uno");
		a.AbrirSlice(1).Anadir(0, "A.TXT", Datos(70000), false);
		string r = Ruta("card.img");
		a.GuardarImagen(r, x => { });

		var db = Nueva(3);
		var b = Abrir(db);
		b.Preparar(2, "tres");
		var avance = new List<int>();
		// Restoring overwrites this three-slice card, including the slice 2 prepared above.
		b.RestaurarImagen(r, avance.Add);
		byte[] img = File.ReadAllBytes(r);
		// The card now begins with the image's bytes, and its table gives 2 slices.
		Assert.Equal(img, Trozo(db, 0, img.Length));
		Assert.Equal(2, b.Slices);
		Assert.InRange(avance.Last(), 90, 99);

		// 5000 spare sectors are fewer than a 16384-sector slice, so this card has room for only
		// 1; the refusal leaves it untouched.
		var dc = Nueva(1, 5000);
		var antes = (byte[])dc.Clone();
		var c = Abrir(dc);
		Rechaza("The image has 2 slices and this card only has room for 1.", () => c.RestaurarImagen(r, avance.Add));
		Assert.Equal(antes, dc);

		// Declara 3 slices en una partición de 2: su imagen de 2 está completa.
		var dd = Nueva(2);
		// Slice 0 declares 3 slices while the partition holds 2.
		dd[2048 * 512 + 28] = 3;
		string r2 = Ruta("declara.img");
		Abrir(dd).GuardarImagen(r2, x => { });
		// A saved image counts the 2 slices that fit, so it is complete.
		Assert.Equal(2, Tarjeta.SlicesDeImagen(r2));
		b.RestaurarImagen(r2, x => { });
		// The restored card matches that image byte for byte.
		Assert.Equal(dd, Trozo(db, 0, dd.Length));
		Assert.Equal(2, b.Slices);
	}

	[Fact]
	public void ImportaUnSliceDesdeUnArchivo() {
		var d = Nueva(3);
		var t = Abrir(d);
		t.Preparar(1, "origen");
		t.AbrirSlice(1).Anadir(0, "A.TXT", Datos(9000), false);
		string r = Ruta("slice.img");
		t.ExportarSlice(1, r, x => { });

		// A null name keeps the label that the slice file already has.
		t.ImportarSlice(2, r, null, x => { });
		bool p; string n;
		t.Etiqueta(2, out p, out n);
		Assert.Equal("ORIGEN", n);
		// Slice 2 is now a byte-for-byte copy of slice 1.
		Assert.Equal(Trozo(d, (2048 + 16384) * 512, SLICE), Trozo(d, (2048 + 2 * 16384) * 512, SLICE));
		// With a name, the imported slice takes that label in uppercase.
		t.ImportarSlice(2, r, "copia", x => { });
		t.Etiqueta(2, out p, out n);
		Assert.Equal("COPIA", n);
		var s = t.AbrirSlice(2);
		Assert.Equal(Datos(9000), s.Extraer(s.Buscar(0, "A.TXT"), true));

		Rechaza("Slice 0 holds the system: it cannot be replaced.", () => t.ImportarSlice(0, r, null, x => { }));
		File.WriteAllBytes(r, new byte[1000]);
		// Only files of exactly 8 MB are accepted.
		Rechaza("A slice file must be exactly 8 MB.", () => t.ImportarSlice(2, r, null, x => { }));
		File.WriteAllBytes(r, new byte[SLICE]);
		// The right size is not enough: the directory is checked too.
		Rechaza("That file is not a slice: its directory is not valid.", () => t.ImportarSlice(2, r, null, x => { }));
	}
}
