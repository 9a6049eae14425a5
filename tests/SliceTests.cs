/*
 * Tests of Slice: listing a slice, reading, adding, deleting, renaming and changing files, and the
 * rules for CP/M names.
 */
using System;
using System.Linq;
using CpmSd;
using Xunit;
using static Tarjetas;

public class SliceTests {
	readonly byte[] d = Nueva(2);
	readonly Tarjeta t;
	readonly Slice s;

	public SliceTests() {
		t = Abrir(d);
		t.Preparar(1, "datos");
		// Each test works on slice 1 of a two-slice card, prepared just before.
		s = t.AbrirSlice(1);
	}

	[Fact]
	public void ListaLosArchivosYElEspacioLibre() {
		var fecha = new DateTime(2024, 5, 6, 7, 8, 0);
		// 5000 bytes are 40 records of 128 (39.06 rounded up) and 2 blocks of 4 KB; the name is
		// stored in uppercase.
		s.Anadir(3, "prog.com", Datos(5000), true, fecha);
		s.Anadir(0, "leeme", Datos(10), false);
		Assert.Equal(new[] { "LEEME", "PROG.COM" }, s.Archivos.Select(x => x.Nombre));
		ArchivoCpm a = s.Buscar(3, "PROG.COM");
		Assert.Equal(new object[] { 3, "PROG", "COM", 40, 2, true, false, fecha },
			new object[] { a.Usuario, a.Base, a.Extension, a.Registros, a.Bloques, a.Sistema, a.SoloLectura, a.Fecha });
		// Buscar matches the user area as well as the name.
		Assert.Null(s.Buscar(0, "PROG.COM"));
		// A prepared slice starts with 2036 free blocks; PROG.COM takes 2 and the 10-byte LEEME
		// takes a whole block.
		Assert.Equal(2036 - 3, s.BloquesLibres);
		Assert.Equal(2033L * 4096, s.BytesLibres);
		// An empty directory has 767 free entries, and each small file takes one.
		Assert.Equal(765, s.EntradasLibres);

		Slice otro = t.AbrirSlice(1);
		// A second Slice over the same card deletes the file; the first one sees the change only
		// after Releer.
		otro.Borrar(otro.Buscar(0, "LEEME"));
		s.Releer();
		Assert.Null(s.Buscar(0, "LEEME"));

		// Un puntero más allá del último bloque.
		d[(2048 + 16384 + 32) * 512 + a.Entradas[0] * 32 + 17] = 0xFF;
		Rechaza("The directory of slice 1 looks damaged: read-only recommended.", () => t.AbrirSlice(1));
	}

	[Fact]
	public void ExtraeUnArchivoDeVariasEntradas() {
		byte[] datos = Datos(70000);
		s.Anadir(0, "GRANDE.DAT", datos, false);
		ArchivoCpm a = s.Buscar(0, "GRANDE.DAT");
		// 70000 bytes are 18 blocks; at 256 records per entry (two full entries hold 512), that
		// takes 3 entries.
		Assert.Equal(3, a.Entradas.Count);
		Assert.Equal(datos, s.Extraer(a, true));
		byte[] relleno = s.Extraer(a, false);
		// Unstripped, the length is in whole records: 547 × 128 = 70016, and the last 16 bytes are
		// 26 (CTRL-Z).
		Assert.Equal(547 * 128, relleno.Length);
		Assert.Equal(datos, relleno.Take(70000));
		Assert.All(relleno.Skip(70000), b => Assert.Equal(26, b));
		// 512 registros justos: dos entradas llenas.
		s.Anadir(0, "JUSTO.DAT", Datos(65536), false);
		// With an exact multiple of 128 there is no padding to strip or add.
		Assert.Equal(Datos(65536), s.Extraer(s.Buscar(0, "JUSTO.DAT"), false));
	}

	[Fact]
	public void AnadeYReemplazaPorNombre() {
		s.Anadir(0, "a.txt", Datos(70000), false);
		// a.txt and A.TXT are the same name once uppercased, so this call replaces the first file
		// and frees its 18 blocks and 3 entries.
		s.Anadir(0, "A.TXT", Datos(100, 2), false);
		ArchivoCpm a = s.Buscar(0, "A.TXT");
		Assert.Single(s.Archivos);
		Assert.Single(a.Entradas);
		Assert.Equal(Datos(100, 2), s.Extraer(a, true));
		// 2036 − 1 blocks and 767 − 1 entries: nothing of the 70000-byte file remains.
		Assert.Equal(2035, s.BloquesLibres);
		Assert.Equal(766, s.EntradasLibres);
	}

	[Fact]
	public void RechazaLoQueNoSePuedeAnadir() {
		s.Anadir(0, "A.TXT", Datos(100), false);
		// Atributos takes read-only first and then system, as CambiaLosAtributos checks.
		s.Atributos(s.Buscar(0, "A.TXT"), true, false);
		Rechaza("A.TXT is read-only.", () => s.Anadir(0, "A.TXT", Datos(10), false));
		// 2036 blocks of 4 KB are 8144 KB; A.TXT already takes one, leaving 2035 blocks, which is
		// 8140 KB.
		Rechaza("Not enough space in slice 1 for B.DAT: 8144 KB are needed and 8140 KB are free.",
			() => s.Anadir(0, "B.DAT", new byte[2036 * 4096], false));
		Rechaza("User areas go from 0 to 15.", () => s.Anadir(16, "B.DAT", Datos(10), false));
		Rechaza("A name has up to 8 characters and an extension of up to 3.", () => s.Anadir(0, "LARGONOMBRE", Datos(10), false));
		Rechaza("The character '*' cannot be used in a CP/M name.", () => s.Anadir(0, "A*.TXT", Datos(10), false));
		// An empty file still takes a directory entry, so with A.TXT these 766 files fill all 767
		// entries.
		for (int i = 0; i < 766; i++) s.Anadir(0, "F" + i, new byte[0], false);
		Rechaza("The directory of slice 1 is full.", () => s.Anadir(0, "OTRO", new byte[0], false));
		// On a new card only slice 0 is prepared.
		Rechaza("That slice is not prepared.", () => Abrir(Nueva(2)).AbrirSlice(1).Anadir(0, "A", Datos(10), false));
	}

	[Fact]
	public void BorraYLiberaSuEspacio() {
		s.Anadir(0, "A.TXT", Datos(70000), false);
		s.Borrar(s.Buscar(0, "A.TXT"));
		Assert.Empty(s.Archivos);
		Assert.Equal(2036, s.BloquesLibres);
		Assert.Equal(767, s.EntradasLibres);
		s.Anadir(0, "B.TXT", Datos(10), false);
		s.Atributos(s.Buscar(0, "B.TXT"), true, false);
		// Read-only blocks deleting as well as replacing.
		Rechaza("B.TXT is read-only.", () => s.Borrar(s.Buscar(0, "B.TXT")));
	}

	[Fact]
	public void RenombraConservandoLosAtributos() {
		s.Anadir(0, "A.TXT", Datos(70000), false);
		s.Anadir(0, "C.TXT", Datos(10), false);
		s.Atributos(s.Buscar(0, "A.TXT"), true, true);
		s.Renombrar(s.Buscar(0, "A.TXT"), "b.doc");
		// Reads through a new Slice, so the check is on what was written to the card.
		ArchivoCpm b = t.AbrirSlice(1).Buscar(0, "B.DOC");
		Assert.True(b.SoloLectura && b.Sistema);
		Assert.Equal(Datos(70000), s.Extraer(b, true));
		Assert.Null(s.Buscar(0, "A.TXT"));
		Rechaza("C.TXT already exists.", () => s.Renombrar(s.Buscar(0, "B.DOC"), "C.TXT"));
	}

	[Fact]
	public void CambiaLosAtributos() {
		s.Anadir(0, "A.TXT", Datos(70000), false);
		s.Atributos(s.Buscar(0, "A.TXT"), true, false);
		ArchivoCpm a = t.AbrirSlice(1).Buscar(0, "A.TXT");
		Assert.True(a.SoloLectura); Assert.False(a.Sistema);
		s.Atributos(s.Buscar(0, "A.TXT"), false, true);
		s.Releer();
		a = s.Buscar(0, "A.TXT");
		Assert.False(a.SoloLectura); Assert.True(a.Sistema);
		// Changing the attributes does not alter the name.
		Assert.Equal("A.TXT", a.Nombre);
	}

	[Fact]
	public void HaceNombresDeCpm() {
		string b, x;
		Slice.Partir("hola.c", out b, out x);
		// Partir uppercases the name and splits it at the dot.
		Assert.Equal("HOLA|C", b + "|" + x);
		Slice.Partir("readme", out b, out x);
		Assert.Equal("README|", b + "|" + x);
		Rechaza("The character '.' cannot be used in a CP/M name.", () => Slice.Partir("A.B.C", out b, out x));
		// Rechaza checks only the end of the message.
		Rechaza("of up to 3.", () => Slice.Partir("A.TEXT", out b, out x));
		Rechaza("of up to 3.", () => Slice.Partir(".TXT", out b, out x));
		Assert.True(Slice.LetraValida('_'));
		// Lowercase letters, '*' and space are refused, while '_' is allowed.
		Assert.False(Slice.LetraValida('a') || Slice.LetraValida('*') || Slice.LetraValida(' '));
		// Sugerir uppercases, drops characters it cannot use and keeps at most 8; when nothing is
		// left, it gives FILE.
		Assert.Equal("MYFILE-1", Slice.Sugerir("my file-1"));
		Assert.Equal("AVERYLON", Slice.Sugerir("a very long name"));
		Assert.Equal("FILE", Slice.Sugerir("ñ ñ"));
		// The dot is dropped and the extension is cut to 3 characters.
		Assert.Equal("TEX", Slice.SugerirExtension(".text"));
		Assert.Equal("", Slice.SugerirExtension(""));
	}
}
